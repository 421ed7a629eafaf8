/*
 * Tests bearer token handling on resources built by TokenTests.Resource. Bearer produces tokens
 * whose envelope is sealed by a token service resource for beta.example under tokenkey. The tests
 * cover the K and T markers, user lookup, message decryption and the numbered errors for expired,
 * forged, misaddressed and unmarked tokens.
 */
using System;
using System.Text;
using JaldaNix;
using Xunit;

namespace JaldaNix.Tests
{
    /// <summary>
    /// Bearer tokens are "hash|mode|marker|key or time|envelope", the envelope being sealed by the
    /// token service for this resource and holding "hash|salt|-|user|wrapkey|expiry".
    /// </summary>
    public class BearerTests
    {
        const string tokenkey = "bearer-envelope-key";
        const string wrapkey = "wrap-key-of-the-bearer";

        /// <summary>
        /// The hash is Get512Hash of "validation", the lowercased user, the lowercased envelope and
        /// "salt", matching the envelope's first two fields. tokenhash lets a test plant a wrong
        /// hash. Marker "K" puts tokenkey in the fourth field, and any other marker puts a fixed
        /// time string there.
        /// </summary>
        static string Bearer(string marker, string user, long expiry, string tokenhash = null)
        {
            var tokenservice = TokenTests.Resource("auth.tokenservice.example");
            // The envelope is addressed to beta.example, so a resource with another name cannot
            // open it.
            string envelope = tokenservice.HEClient.EncryptMessageUsingSharedKey("beta.example", "validation|salt|-|" + user + "|" + wrapkey + "|" + expiry, tokenkey);
            string hash = tokenhash ?? JWT.Get512Hash("validation" + user.ToLower() + envelope.ToLower() + "salt");
            return hash + "|0|" + marker + "|" + (marker == "K" ? tokenkey : "1700000000") + "|" + envelope;
        }

        /// <summary>
        /// Unix time in seconds shifted by the argument; a negative argument gives an already
        /// expired time.
        /// </summary>
        static long InSeconds(int seconds) => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + seconds;

        [Fact]
        public void BearerTokenNamesItsUserAndOpensItsMessages()
        {
            var beta = TokenTests.Resource("beta.example");
            beta.SetBearerCaptchaToken(Bearer("K", "alice@example.com", InSeconds(600)));
            Assert.Equal("Independent Token", beta.FetchBearerTokenType());
            Assert.True(beta.SetBearerSharedKey());
            Assert.Equal(tokenkey, beta.FetchBearerTokenTime());
            Assert.Equal("alice@example.com", beta.FetchBearerUser());

            beta.SetALEMode("Quick");
            // The text key is wrapkey followed by its reverse, while bytes use wrapkey alone.
            // DecryptBearerMessage with "Q" must open both.
            string text = beta.AES_Default_Encrypt(wrapkey + new string(Reverse(wrapkey)), "bearer text");
            byte[] data = beta.AES_Default_Encrypt(wrapkey, Encoding.UTF8.GetBytes("bearer bytes"));
            Assert.Equal("bearer text", beta.DecryptBearerMessage(text, "", "Q"));
            // Decrypted byte messages come back as Base64 of the plaintext.
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("bearer bytes")), beta.DecryptBearerMessage(data, "", "Q"));

            // With marker "T" the user can only be read with the right key, and a wrong key gives
            // "".
            beta.SetBearerCaptchaToken(Bearer("T", "bob@example.com", InSeconds(600)));
            Assert.Equal("Requires SharedKey", beta.FetchBearerTokenType());
            Assert.Equal("1700000000", beta.FetchBearerTokenTime());
            Assert.Equal("bob@example.com", beta.FetchBearerUser(tokenkey));
            Assert.Equal("", beta.FetchBearerUser("another key"));
            Assert.True(beta.SetBearerSharedKey(tokenkey));
            Assert.Equal("bearer text", beta.DecryptBearerMessage(text, "", "Q"));
        }

        [Fact]
        public void BearerTokenIsRefusedWhenExpiredTamperedMisaddressedOrUnmarked()
        {
            var beta = TokenTests.Resource("beta.example");
            // One second past expiry: the user lookup is empty and decryption reports -3.
            beta.SetBearerCaptchaToken(Bearer("K", "alice@example.com", InSeconds(-1)));
            beta.SetBearerSharedKey();
            Assert.Equal("", beta.FetchBearerUser());
            Assert.Equal("Error: Token Expired. (-3)", beta.DecryptBearerMessage("", "", "Q"));

            // A forged hash is refused with -2 for both text and byte messages.
            beta.SetBearerCaptchaToken(Bearer("K", "alice@example.com", InSeconds(600), JWT.Get512Hash("forged")));
            beta.SetBearerSharedKey();
            Assert.Equal("Error: Token Validation Failed. (-2)", beta.DecryptBearerMessage("", "", "Q"));
            Assert.Equal("Error: Token Validation Failed. (-2)", beta.DecryptBearerMessage(new byte[16], "", "Q"));

            // The same token given to another resource fails with -4.
            var gamma = TokenTests.Resource("gamma.example");
            gamma.SetBearerCaptchaToken(Bearer("K", "alice@example.com", InSeconds(600)));
            gamma.SetBearerSharedKey();
            Assert.Equal("", gamma.FetchBearerUser());
            Assert.Equal("Error: Invalid Token Validation Failed. (-4)", gamma.DecryptBearerMessage("", "", "Q"));

            // An unknown marker gives no type, and setting the key fails with or without a key.
            beta.SetBearerCaptchaToken("hash|0|X|key|envelope");
            Assert.Equal("", beta.FetchBearerTokenType());
            Assert.False(beta.SetBearerSharedKey("key"));
            Assert.False(beta.SetBearerSharedKey());
        }

        /// <summary>
        /// Builds the reversed half of the text key used by the first test.
        /// </summary>
        static char[] Reverse(string text)
        {
            char[] chars = text.ToCharArray();
            Array.Reverse(chars);
            return chars;
        }
    }
}
