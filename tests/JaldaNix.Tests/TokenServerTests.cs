/*
 * Tests what a signed-in client or a resource asks of the token server at StandIn.Service.Url:
 * access tokens, user info, consent QR codes and scopes, resource sign-in with a secret, and
 * client-id requests for shared keys, scope approval and resource tokens. Answers are
 * '|'-separated records whose first field names their kind, and the Fetch helpers return empty
 * when that kind is wrong. TokenTests.Resource builds the resource clients that seal or validate
 * on the other side.
 */
using System;
using System.Threading.Tasks;
using JaldaNix;
using Newtonsoft.Json.Linq;
using Xunit;
using ZaldaDorService;

namespace JaldaNix.Tests
{
    public class TokenServerTests
    {
        static string Body(string validated) => (string)JObject.Parse(validated)["BODY"];

        [Fact]
        public async Task AccessTokenIsIssuedForTheDestination()
        {
            string alice = StandIn.NewUser("alice");
            JWT a = await StandIn.SignIn(alice);

            string response = a.FetchAccessTokenFromAuthzServer("orders.example", "refresh-1");
            Assert.Equal("orders.example", a.FetchDestinationFromTokenRespone(response));
            string token = a.FetchAccessTokenFromTokenRespone(response);
            // The access token opens only at its destination, and its body joins the kind, the
            // user and the refresh value with '|'. A response whose first field is not the
            // expected kind yields an empty token.
            Assert.Equal("ACCESS|" + alice + "|refresh-1", Body(TokenTests.Resource("orders.example").ValidateTokenDirect(token)));
            Assert.StartsWith("Error: Invalid Signing Key", TokenTests.Resource("billing.example").ValidateTokenDirect(token));
            Assert.Equal("", a.FetchAccessTokenFromTokenRespone("OTHER|orders.example|token"));
            Assert.StartsWith("Error!! There is a problem with your", new JWT("app-1", StandIn.Service.Url).FetchAccessTokenFromAuthzServer("orders.example", "refresh-1"));
        }

        [Fact]
        public async Task UserInfoAndConsentAreAnsweredForTheirDestination()
        {
            string alice = StandIn.NewUser("alice"), bob = StandIn.NewUser("bob");
            JWT a = await StandIn.Online(alice), b = await StandIn.Online(bob);

            // Retrieveuserinfo reads the sender id at the front of a message. An id the service
            // does not know gives an empty string.
            Assert.Equal("USERINFO|" + alice, b.Retrieveuserinfo(a.EncryptTextMessageToDestination("hello", bob)));
            Assert.Equal("", b.Retrieveuserinfo("unknown-id|message"));
            string consent = a.RetrieveConsentQRCodeFromTokenAuthzServer("orders.example", "READ WRITE");
            string responsecode = a.FetchResponseCodeFromConsentToken(consent);
            // The response code is six digits, and it also ends the QR URL under /consent/.
            Assert.Matches("^[0-9]{6}$", responsecode);
            Assert.Equal(StandIn.Service.Url + "/consent/" + responsecode, a.FetchQRCodeFromConsentToken(consent));
            Assert.Equal("orders.example", a.FetchDestinationFromConsentToken(consent));
            Assert.Equal("READ WRITE", a.FetchApprovedScopesFromConsentToken(consent));
            // A record whose first field is not the consent kind gives empty scopes.
            Assert.Equal("", a.FetchApprovedScopesFromConsentToken("USERINFO|a|b|c|d"));
            // Detailed scopes are sealed for the client name app-1 with a shared key and open only
            // with that same key.
            string scopes = TokenTests.Resource("orders.example").HEClient.EncryptMessageUsingSharedKey("app-1", "READ: orders", "scope-key");
            Assert.Equal("READ: orders", a.FetchDetailedScopes(scopes, "scope-key"));
            Assert.Equal("", a.FetchDetailedScopes(scopes, "another key"));
        }

        [Fact]
        public void ResourceSignsInWithItsSecretAndGetsAMaskedId()
        {
            // A GUID fragment makes the resource name new on each run, so AddUser registers it
            // afresh.
            string shop = "shop-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".example";
            StandIn.Service.AddUser(shop, "shop-secret");
            var resource = new JWT("shop-app", StandIn.Service.Url);
            resource.SetZaldaDorCredentials("aaa.bbb.ccc", shop, "password");
            // Environment variables are process-wide. The build calls below depend on these two:
            // once the secret variable is changed, the same login call returns empty.
            Environment.SetEnvironmentVariable("HEXA8_LOGINTOKEN", "aaa.bbb.ccc");
            Environment.SetEnvironmentVariable("HEXA8_SECRET", "shop-secret");

            Assert.Matches("^[0-9A-F]{64}$", resource.BuildAndFetchResourceClientLoginTokenFromToknServer("shop-app", StandIn.Service.Url));
            foreach (string reply in new[] { resource.BuildAndFetchEncryptedResourceIDFromToknServer("shop-app", StandIn.Service.Url), resource.BuildAndFetchEncryptedResourceIDFromToknServerForCPU("shop-app", StandIn.Service.Url) })
            {
                // Each reply has three fields: a 128-character value, then a verifier, then its
                // code challenge.
                string[] fields = reply.Split('|');
                Assert.Equal(128, fields[0].Length);
                Assert.Equal(JWT.GenerateCodeChallenge(fields[1]), fields[2]);
            }
            Environment.SetEnvironmentVariable("HEXA8_SECRET", "wrong-secret");
            Assert.Equal("", resource.BuildAndFetchResourceClientLoginTokenFromToknServer("shop-app", StandIn.Service.Url));
        }

        [Fact]
        public async Task ClientIdRequestsAreAnsweredWithTheCallersKey()
        {
            // A user of app-1 signs in first. The scope check below expects app-1 to have DEFAULT
            // approved, which is the scope such a session carries.
            await StandIn.SignIn(StandIn.NewUser("alice"));
            string crm = "crm-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".example";
            var resource = TokenTests.Resource(crm);
            long kgt = StandIn.Service.Kgt;
            // authsk is the key the resource shares with the auth service at the current KGT, and
            // it is passed to every client-id request.
            string authsk = resource.HEClient.GetSharedKey(StandInService.AuthServiceName, kgt);
            string code = StandIn.Service.ClientCode;
            string pairkey = TokenTests.Resource("alpha.example").HEClient.GetSharedKey("beta.example", kgt);
            var orders = TokenTests.Resource("orders.example");
            orders.ClearAllPayloadItems();
            string orderstoken = orders.CreateEncryptedJWTTokenUsingSharedKey(crm, 2, kgt, "orders-key");

            // The outer key is 64 hex characters, and the inner key asked for orders.example
            // equals it.
            string outer = resource.FetchOuterSharedKeyFromZaldaDorUsingClientID(orderstoken, code, kgt, authsk, "crm-login");
            Assert.Matches("^[0-9A-F]{64}$", outer);
            Assert.Equal(outer, resource.FetchInnerSharedKeyFromZaldaDorUsingClientID("claim", "orders.example", code, kgt, authsk, "crm-login"));
            Assert.Equal("CLIENT-SCOPE-APPROVED-BY|app-1|" + JWT.Get512Hash("DEFAULT"), resource.ISScopeApproved(JWT.Get512Hash("DEFAULT"), "app-1", code, kgt, authsk, "crm-login"));
            Assert.StartsWith("RESOURCE-LOGIN-TOKEN|", Body(resource.ValidateTokenUsingSharedKey(resource.FetchResourceTokenFromZaldaDorUsingClientID("login", code, kgt, authsk, "request"), authsk)));
            // The service returns the same key that alpha.example's own client derives for
            // beta.example at this KGT.
            Assert.Equal("CLIENT-APP-NAME-WITH-SecretSharedkey|alpha.example|beta.example|" + pairkey, resource.FetchClientAppSharedKeyFromZaldaDorUsingClientID("alpha.example", "beta.example", "login", code, kgt, authsk, "crm-login"));
            Assert.Equal(pairkey, resource.FetchExternalTSASKFromHE("alpha.example", "beta.example", "EMAIL IDENTITY", code, kgt, authsk, "crm-login"));
            Assert.EndsWith("|" + crm, resource.FetchResourceClientLoginTokenFromToknServer("aaa.bbb", "request", code, kgt, authsk));

            // Failures give an empty string: a scope not approved, an unknown client code, or a
            // wrong authsk.
            Assert.Equal("", resource.ISScopeApproved(JWT.Get512Hash("ADMIN"), "app-1", code, kgt, authsk, "crm-login"));
            Assert.Equal("", resource.FetchOuterSharedKeyFromZaldaDorUsingClientID(orderstoken, "unknown-code", kgt, authsk, "crm-login"));
            Assert.Equal("", resource.FetchExternalTSASKFromHE("alpha.example", "beta.example", "EMAIL IDENTITY", code, kgt, "another key", "crm-login"));
        }
    }
}
