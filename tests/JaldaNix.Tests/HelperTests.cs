/*
 * Exercises JWT helpers that need no signed-in session: password-based AES in its default and
 * Quick modes, the SHA-512 and code-challenge helpers, the e-mail check, and the QR-code printers
 * that write to the console. Every client here points at the same local address.
 */
using System;
using System.IO;
using System.Text;
using JaldaNix;
using Xunit;

namespace JaldaNix.Tests
{
    public class HelperTests
    {
        [Fact]
        public void DefaultAESRoundTripsInTheModeItWasMadeIn()
        {
            var client = new JWT("test-client", "http://127.0.0.1:9");
            string text = client.AES_Default_Encrypt("password-1", "some text");
            byte[] data = client.AES_Default_Encrypt("password-1", new byte[] { 1, 2, 3 });

            Assert.Equal("some text", client.AES_Default_Decrypt("password-1", text));
            Assert.Equal(new byte[] { 1, 2, 3 }, client.AES_Default_Decrypt("password-1", data));
            // A wrong password does not throw; it yields an empty string.
            Assert.Equal("", client.AES_Default_Decrypt("password-2", text));
            // The mode belongs to the client. After switching to Quick, text sealed in the default
            // mode decrypts to empty, while a fresh round trip in Quick mode still succeeds.
            client.SetALEMode("Quick");
            Assert.Equal("", client.AES_Default_Decrypt("password-1", text));
            Assert.Equal("some text", client.AES_Default_Decrypt("password-1", client.AES_Default_Encrypt("password-1", "some text")));
        }

        [Fact]
        public void HashesChallengesAndEmails()
        {
            var client = new JWT("test-client", "http://127.0.0.1:9");
            string verifier = "dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk";

            Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", JWT.GenerateCodeChallenge(verifier));
            Assert.True(JWT.ValidateMessage(verifier, "E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM"));
            Assert.False(JWT.ValidateMessage(verifier + "x", "E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM"));
            Assert.StartsWith("DDAF35A193617ABA", JWT.Get512Hash("abc"));
            // 128 hex characters is a 64-byte digest, uppercase as the prefix shows.
            // Get512EncodedHash is checked only by its prefix, and null input gives an empty
            // string rather than an exception.
            Assert.Equal(128, JWT.Get512Hash("abc").Length);
            Assert.StartsWith("3a81oZNherrMQXNJriBBMRLm", JWT.Get512EncodedHash("abc"));
            Assert.Equal("", JWT.Get512Hash(null));
            Assert.True(client.IsEmail("alice@example.com"));
            Assert.False(client.IsEmail("alice.example.com"));
            Assert.False(client.IsEmail(""));
        }

        [Fact]
        public void QRCodeAndLinksArePrinted()
        {
            // Console.Out is process-wide, so it is swapped for a StringWriter and restored in
            // finally even if a printer throws. Anything else printed while it is swapped lands in
            // this writer too.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                JWT.DisplayQRCodeImage("Scan this", "qr data");
                JWT.DisplayQRCodeLink("EMAIL IDENTITY", "123456", "a b");
                JWT.DisplayQRCodeLink("OTHER", "654321", "c");
                JWT.DisplayAlternateQRCodeVerificationLink("https://verify.example/x");
            }
            finally
            {
                Console.SetOut(console);
            }
            string printed = output.ToString();

            Assert.Contains("Scan this", printed);
            // The QR image is drawn with full-block characters.
            Assert.Contains("██", printed);
            // For the EMAIL IDENTITY kind, the link joins the code and the text with '|' and
            // escapes the space as %20. For the OTHER kind, nothing containing its code is
            // printed.
            Assert.Contains("data=123456|a%20b", printed);
            Assert.DoesNotContain("654321", printed);
            Assert.Contains("Visit This URL Using Your Mobile To Get Your Secret Code https://verify.example/x", printed);
        }
    }
}
