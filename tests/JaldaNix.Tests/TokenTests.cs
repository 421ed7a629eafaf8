/*
 * Tests token creation and validation between clients built by Resource: tokens signed for one
 * audience, tokens under a shared key with an optional client id and a V2 form, UAK tokens, UAK
 * session tokens and signed documents. The payload is set with ClearAllPayloadItems and
 * AddPayloadItem before a Create call, and it stays until cleared, so later tokens reuse it.
 * Validation returns the payload JSON or an 'Error:' text. WithHeader and WithBrokenSignature
 * alter a finished token to show which change each check catches.
 */
using System;
using System.Text;
using JaldaNix;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JaldaNix.Tests
{
    public class TokenTests
    {
        /// <summary>
        /// Minutes since the Unix epoch, rounded, taken once when the class is first used, so every
        /// test shares one KGT. Math.Round sends halves to the even neighbour, so 90 seconds gives
        /// 1.5 and then 2.
        /// </summary>
        static readonly long kgt = (long)Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMinutes);
        const string sharedkey = "key-shared-by-alpha-and-beta";

        /// <summary>
        /// Builds a client whose credentials name it as the resource 'name', with a login and
        /// password made from that name. Other test classes use it as well.
        /// </summary>
        internal static JWT Resource(string name)
        {
            var resource = new JWT("test-client", "http://127.0.0.1:9");
            resource.SetZaldaDorCredentials("login-" + name, name, "password-" + name);
            return resource;
        }

        static string Body(string validated) => (string)JObject.Parse(validated)["BODY"];

        /// <summary>
        /// Rewrites one header of a compact JWT and keeps its payload and signature.
        /// </summary>
        static string WithHeader(string token, string name, object value)
        {
            string[] parts = token.Split('.');
            // Base64url decoding: '-' and '_' go back to '+' and '/', and '=' pads the segment to
            // a multiple of four. A 22-character segment gets (4 - 2) % 4 = 2 pad characters, and
            // a 24-character one gets none.
            var header = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(parts[0].Replace('-', '+').Replace('_', '/') + new string('=', (4 - parts[0].Length % 4) % 4))));
            header[name] = JToken.FromObject(value);
            // The header is re-encoded as compact JSON in base64url without padding. The payload
            // and signature stay as they were, so any check covering the header sees the change.
            parts[0] = Convert.ToBase64String(Encoding.UTF8.GetBytes(header.ToString(Newtonsoft.Json.Formatting.None))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return string.Join(".", parts);
        }

        /// <summary>
        /// Keeps the token's length and shape but replaces the last four characters of the
        /// signature.
        /// </summary>
        static string WithBrokenSignature(string token) => token.Substring(0, token.Length - 4) + "AAAA";

        [Fact]
        public void EachCredentialFormNamesTheIssuerOfItsTokens()
        {
            var client = new JWT("test-client", "http://127.0.0.1:9");
            // EnableDirect throws before any credentials are set.
            Assert.Throws<NullReferenceException>(() => client.EnableDirect());
            var beta = Resource("beta.example");

            client.SetZaldaDorCredentials("login", "alpha.example", "password", "api-key");
            client.EnableDirect();
            client.ClearAllPayloadItems();
            string token = client.CreateEncryptedJWTToken("beta.example", 5);
            Assert.Equal("alpha.example", beta.GetResourceNameFromJWT(token));
            // Validation returns the payload as JSON.
            Assert.StartsWith("{", beta.ValidateTokenDirect(token));

            // When credentials are set again, the issuer follows the latest call, here
            // SetZaldaDor2Credentials.
            client.SetZaldaDorCredentials("login", "gamma.example", "alice@example.com", "password", "api-key");
            client.SetZaldaDor2Credentials("login", "delta.example", "alice@example.com", "password");
            client.ClearAllPayloadItems();
            Assert.Equal("delta.example", beta.GetResourceNameFromJWT(client.CreateEncryptedJWTToken("beta.example", 5)));
        }

        [Fact]
        public void ResourceTokenValidatesOnlyAtItsAudience()
        {
            var alpha = Resource("alpha.example");
            var beta = Resource("beta.example");
            var gamma = Resource("gamma.example");
            alpha.ClearAllPayloadItems();
            alpha.AddPayloadItem("BODY", "price list 4");
            string token = alpha.CreateEncryptedJWTToken("beta.example", 5);
            string second = alpha.CreateEncryptedJWTToken("gamma.example", 5);
            alpha.ClearAllPayloadItems();
            alpha.AddPayloadItem("BODY", "to beta, direct");
            // A direct token is checked with ValidateTokenWithoutPersistance, and the others with
            // ValidateTokenDirect.
            string direct = alpha.CreateEncryptedJWTTokenDirect("beta.example", 5);

            Assert.Equal("price list 4", Body(beta.ValidateTokenDirect(token)));
            Assert.Equal("price list 4", Body(gamma.ValidateTokenDirect(second)));
            Assert.Equal("to beta, direct", Body(beta.ValidateTokenWithoutPersistance(direct)));
            // A second direct token made from the same payload also validates.
            Assert.Equal("to beta, direct", Body(beta.ValidateTokenWithoutPersistance(alpha.CreateEncryptedJWTTokenDirect("beta.example", 5))));
            // A token presented at a resource it was not made for fails with Invalid Signing Key.
            // A changed signature fails the alternate verification instead.
            Assert.StartsWith("Error: Invalid Signing Key", gamma.ValidateTokenDirect(token));
            Assert.StartsWith("Error: Invalid Signing Key", gamma.ValidateTokenWithoutPersistance(direct));
            Assert.StartsWith("Error: JWT Alternate Verification Failed", beta.ValidateTokenDirect(WithBrokenSignature(token)));
            Assert.StartsWith("Error: JWT Alternate Verification Failed", beta.ValidateTokenWithoutPersistance(WithBrokenSignature(direct)));
        }

        [Fact]
        public void SharedKeyTokensCarryThePayloadAndHeaders()
        {
            var alpha = Resource("alpha.example");
            var beta = Resource("beta.example");
            alpha.ClearAllPayloadItems();
            alpha.AddPayloadItem("BODY", "plain");
            // ViewPayloadString shows the payload as compact JSON.
            Assert.Equal("{\"BODY\":\"plain\"}", alpha.ViewPayloadString());
            string token = alpha.CreateEncryptedJWTTokenUsingSharedKey("beta.example", 2, kgt, sharedkey);
            alpha.ClearAllPayloadItems();
            alpha.AddPayloadItem("BODY", "with client id");
            string withclientid = alpha.CreateEncryptedJWTTokenUsingSharedKeyWithClientId("beta.example", 2, kgt, sharedkey, "client-7", "user-hash");
            alpha.ClearAllPayloadItems();
            alpha.AddPayloadItem("BODY", "version 2");
            string v2 = alpha.CreateEncryptedJWTTokenUsingSharedKeyV2("beta.example", 2, kgt, sharedkey);

            Assert.Equal("plain", Body(beta.ValidateTokenUsingSharedKey(token, sharedkey)));
            Assert.Equal("with client id", Body(beta.ValidateTokenUsingSharedKey(withclientid, sharedkey)));
            // The client id and user identifier are read from the token with no key given. A token
            // made without them gives an empty client id.
            Assert.Equal("client-7", beta.GetClientIdTokenFromJWT(withclientid));
            Assert.Equal("user-hash", beta.GetUserIdentifierTokenFromJWT(withclientid));
            Assert.Equal("version 2", Body(beta.ValidateTokenUsingSharedKey(v2, sharedkey)));
            // IsJWTV2 is compared upper-cased for the V2 token, while a V1 token gives exactly
            // 'false'.
            Assert.Equal("TRUE", beta.IsJWTV2(v2).ToUpper());
            Assert.Equal("false", beta.IsJWTV2(token));
            Assert.Equal("", beta.GetClientIdTokenFromJWT(token));
            // The payload was left as 'version 2', so every form made from here on carries that
            // body.
            Assert.Equal("version 2", Body(beta.ValidateTokenUsingSharedKey(alpha.CreateEncryptedJWTTokenUsingSharedKeyV2("beta.example", 2, kgt, sharedkey), sharedkey)));
            Assert.Equal("version 2", Body(beta.ValidateTokenUsingSharedKey(alpha.CreateEncryptedJWTTokenUsingSharedKey("beta.example", 2, kgt, sharedkey), sharedkey)));
            Assert.Equal("version 2", Body(beta.ValidateTokenUsingSharedKey(alpha.CreateEncryptedJWTTokenUsingSharedKeyWithClientId("beta.example", 2, kgt, sharedkey, "client-7", "user-hash"), sharedkey)));
        }

        [Fact]
        public void SharedKeyTokenIsRefusedWithWrongKeyMissingKeyOrWhenExpired()
        {
            var alpha = Resource("alpha.example");
            alpha.ClearAllPayloadItems();
            alpha.AddPayloadItem("BODY", "plain");
            string token = alpha.CreateEncryptedJWTTokenUsingSharedKey("beta.example", 2, kgt, sharedkey);
            alpha.ClearAllPayloadItems();
            // A negative lifetime makes the token expired as soon as it is made. It is made after
            // clearing, so it carries no payload.
            string expired = alpha.CreateEncryptedJWTTokenUsingSharedKey("beta.example", -2, kgt, sharedkey);
            var beta = Resource("beta.example");

            Assert.Equal("Error: Invalid Signing Key Detected. JWT Verification Failed", beta.ValidateTokenUsingSharedKey(token, "another key"));
            // An empty shared key is refused before validation. Creating with an empty key returns
            // a generation error text instead of a token.
            Assert.Equal("Error: Missing Shared Key.", beta.ValidateTokenUsingSharedKey(token, ""));
            Assert.StartsWith("Error: JWT Alternate Verification Failed", beta.ValidateTokenUsingSharedKey(WithBrokenSignature(token), sharedkey));
            Assert.Equal("Error: JWT Expired.", beta.ValidateTokenUsingSharedKey(expired, sharedkey));
            Assert.Equal("Error: Unable to Generate JSON Web Token. Try again...", alpha.CreateEncryptedJWTTokenUsingSharedKey("beta.example", 2, kgt, ""));
        }

        [Fact]
        public void UAKTokenValidatesWithTheResourceKey()
        {
            var alpha = Resource("alpha.example");
            alpha.ClearAllPayloadItems();
            alpha.AddPayloadItem("BODY", "for bob");
            // The UAK token carries the issuer and audience e-mails in the payload beside BODY.
            string token = alpha.CreateEncryptedJWTTokenUsingUAK("alice@example.com", "bob@example.com", "beta.example", 5, kgt, "uak-of-alice", sharedkey);
            var beta = Resource("beta.example");

            var payload = JObject.Parse(beta.ValidateTokenUsingUAK(token, sharedkey, sharedkey));
            Assert.Equal("for bob", (string)payload["BODY"]);
            Assert.Equal("alice@example.com", (string)payload["issemail"]);
            Assert.Equal("bob@example.com", (string)payload["audemail"]);
            Assert.Equal("carol@example.com", (string)JObject.Parse(beta.ValidateTokenUsingUAK(alpha.CreateEncryptedJWTTokenUsingUAK("alice@example.com", "carol@example.com", "beta.example", 5, kgt, "uak-of-alice", sharedkey), sharedkey, sharedkey))["audemail"]);
            // ValidateTokenUsingUAK takes two keys. A wrong second key fails the signing-key
            // check, and an empty first key returns -1.
            Assert.StartsWith("Error: Invalid Signing Key", beta.ValidateTokenUsingUAK(token, sharedkey, "another key"));
            Assert.Equal("-1", beta.ValidateTokenUsingUAK(token, "", sharedkey));
            Assert.StartsWith("Error: JWT Alternate Verification Failed", beta.ValidateTokenUsingUAK(WithBrokenSignature(token), sharedkey, sharedkey));
        }

        [Fact]
        public void UAKSessionTokenValidatesWithTheKeyInItsHeader()
        {
            var alpha = Resource("alpha.example");
            alpha.ClearAllPayloadItems();
            alpha.AddPayloadItem("uak", "uak-of-alice");
            // The session token carries its shared key in the AuthSharedkey header, so
            // ValidateUAKUsingSharedKey takes no key argument. Rewriting that header to another
            // key fails the signing-key check.
            string token = alpha.CreateEncryptedUAKUsingSharedKey("beta.example", 60, kgt, sharedkey, "login-a", "res-a", sharedkey, "captcha-1");
            var beta = Resource("beta.example");

            Assert.Equal("uak-of-alice", (string)JObject.Parse(beta.ValidateUAKUsingSharedKey(token))["uak"]);
            Assert.Equal("uak-of-alice", (string)JObject.Parse(beta.ValidateUAKUsingSharedKey(alpha.CreateEncryptedUAKUsingSharedKey("beta.example", 60, kgt, sharedkey, "login-a", "res-a", sharedkey, "captcha-1")))["uak"]);
            // The login token, user resource, KGT and issuing resource name are read back from the
            // token with no key given.
            Assert.Equal("login-a", beta.GetLoginTokenFromJWT(token));
            Assert.Equal("res-a", beta.GetUserResourceFromJWT(token));
            Assert.Equal(kgt, beta.GetKGTFromJWT(token));
            Assert.Equal("alpha.example", beta.GetResourceNameFromJWT(token));
            Assert.StartsWith("Error: Invalid Signing Key", beta.ValidateUAKUsingSharedKey(WithHeader(token, "AuthSharedkey", "another key")));
            Assert.StartsWith("Error: JWT Alternate Verification Failed", beta.ValidateUAKUsingSharedKey(WithBrokenSignature(token)));
            // A KGT 120 minutes older than now is refused at creation with a client code expiry
            // message.
            Assert.Equal("Error: Client Code has expired. Use a different client code", alpha.CreateEncryptedUAKUsingSharedKey("beta.example", 60, kgt - 120, sharedkey, "login-a", "res-a", sharedkey, "captcha-1"));
        }

        [Fact]
        public void SignedDocumentValidatesAndRefusesTampering()
        {
            var alpha = Resource("alpha.example");
            alpha.ClearAllPayloadItems();
            alpha.AddPayloadItem("BODY", "signed text");
            string document = alpha.SignDocument("beta.example", 60, kgt, sharedkey, "login-a", "res-a", sharedkey, "captcha-1");
            var beta = Resource("beta.example");

            // A signed document validates with the shared key, and so does a second one made from
            // the same payload.
            Assert.Equal("signed text", Body(beta.ValidateJWTSignature(document, sharedkey)));
            Assert.Equal("signed text", Body(beta.ValidateJWTSignature(alpha.SignDocument("beta.example", 60, kgt, sharedkey, "login-a", "res-a", sharedkey, "captcha-1"), sharedkey)));
            // Changing the Resource header is caught as tampering. Setting alg to HS512 is
            // reported as a mismatch with the HS256 recorded in the payload, and an exp one below
            // the current KGT is refused as expired.
            Assert.Equal("Error: JWT Header Verification Failed. Token has been tampered with.", beta.ValidateJWTSignature(WithHeader(document, "Resource", "res-b"), sharedkey));
            Assert.StartsWith("Error: Algorithm mismatch between header (HS512) and payload (HS256)", beta.ValidateJWTSignature(WithHeader(document, "alg", "HS512"), sharedkey));
            // A changed signature fails signature verification, a wrong key fails the signing-key
            // check, and an empty key is refused outright.
            Assert.StartsWith("Error: JWT Signature Verification Failed", beta.ValidateJWTSignature(WithBrokenSignature(document), sharedkey));
            Assert.StartsWith("Error: Invalid Signing Key", beta.ValidateJWTSignature(document, "another key"));
            Assert.Equal("Error: Missing Shared Key.", beta.ValidateJWTSignature(document, ""));
            Assert.Equal("Error: JWT Expired.", beta.ValidateJWTSignature(WithHeader(document, "exp", kgt - 1), sharedkey));
        }
    }
}
