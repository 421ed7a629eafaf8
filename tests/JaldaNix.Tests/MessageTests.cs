/*
 * Checks messaging between users signed in to the service at StandIn.Service.Url: text, raw and
 * binary sealing in V1 and V2 forms, the streaming encryptor and decryptor, an HTTP exchange
 * sealed in both directions, and data a user protects for itself. Each test makes its own users
 * with StandIn.NewUser and gets a JWT signed in as each through StandIn.Online or StandIn.SignIn.
 * Most failures come back as an empty string or a fixed error text rather than an exception, and
 * the assertions pin those texts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using JaldaNix;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JaldaNix.Tests
{
    public class MessageTests
    {
        /// <summary>
        /// Decrypt calls return a JSON envelope, and the readable text sits in BODY.
        /// </summary>
        static string Body(string envelope) => (string)JObject.Parse(envelope)["BODY"];

        [Fact]
        public async Task TextMessagesReachOnlyTheirDestination()
        {
            string alice = StandIn.NewUser("alice"), bob = StandIn.NewUser("bob"), carol = StandIn.NewUser("carol");
            JWT a = await StandIn.Online(alice), b = await StandIn.Online(bob), c = await StandIn.Online(carol);

            string message = a.EncryptTextMessageToDestination("hello bob", bob);
            string maskedalice = a.FetchEncryptedUserIDFromMessage(message);
            // The sender id carried in a message is masked rather than the plain user id, at more
            // than 100 characters. The receiver still learns the real sender from SENDER after
            // decrypting.
            Assert.True(maskedalice.Length > 100);
            Assert.Equal(alice, (string)JObject.Parse(b.DecryptTextMessage(message))["SENDER"]);
            // The body holds a bracketed prefix, then ' :', then the text, so only its end is
            // matched.
            Assert.EndsWith("] :hello bob", Body(b.DecryptTextMessage(message)));
            Assert.EndsWith(":hello again", Body(await b.DecryptTextMessage2(await a.EncryptTextMessageToDestination2("hello again", bob))));
            Assert.EndsWith(":version 2", Body(b.DecryptTextMessageV2(a.EncryptTextMessageToDestinationV2("version 2", bob))));
            Assert.EndsWith(":async version 2", Body(await b.DecryptTextMessage2V2(await a.EncryptTextMessageToDestination2V2("async version 2", bob))));
            // The V2 decryptor cannot read a V1 message. A user who is not the destination gets an
            // empty string as well.
            Assert.Equal("", b.DecryptTextMessageV2(message));
            Assert.Equal("", c.DecryptTextMessage(message));

            // Either side gets the same ASK for the pair. The receiver finds it by looking up the
            // masked sender id, and raw strings sealed with it open at the other end.
            string ask = await a.RetrieveASKFromTokenAuthzServer2(bob);
            Assert.Equal(ask, await b.RetrieveASKFromTokenAuthzServer2(maskedalice));
            Assert.EndsWith(":raw", Body(b.DecryptRAWString(a.EncryptRAWString("raw", bob, ask), ask)));
            Assert.EndsWith(":raw 2", Body(b.DecryptRAWStringV2(a.EncryptRAWStringV2("raw 2", bob, ask), ask)));
        }

        [Fact]
        public async Task TextMessagesAreRefusedOfflineAndToUnknownDestinations()
        {
            string alice = StandIn.NewUser("alice"), bob = StandIn.NewUser("bob");
            JWT a = await StandIn.Online(alice);

            // A known user who is not online yet and an unknown address get the same refusal.
            Assert.Equal("Error!! The destination is not signed in", a.EncryptTextMessageToDestination("hello", bob));
            Assert.Equal("Error!! The destination is not signed in", a.EncryptTextMessageToDestination("hello", "nobody@example.com"));
            JWT b = await StandIn.Online(bob);
            Assert.NotEqual("", a.EncryptTextMessageToDestination("hello", bob));
            // Once the destination key is cleared and the sender's session is locked, sending
            // reports the sender offline instead.
            a.ClearDestinationKey(bob);
            Assert.True(a.LockSession());
            Assert.Equal("Error: User Offline. Re-Login to switch online", a.EncryptTextMessageToDestination("hello", bob));
            // A client that never signed in reports a session problem.
            Assert.Equal("Error!! There is a problem with your ZaldaDor Session, Create a new ZaldaDor Session or Contact Support", new JWT("app-1", StandIn.Service.Url).EncryptTextMessageToDestination("hello", bob));
            var unreachable = new JWT("app-1", "http://127.0.0.1:9");
            // The sign-in result is not checked. Fetching the ASK through this client then fails
            // validation of the token server's answer.
            await unreachable.FetchJWTToken(StandIn.CodeOf(alice) + ":qr", alice, "password");
            Assert.Equal("Error!! The response from the Token Server could not be validated, Contact Support", await unreachable.RetrieveASKFromTokenAuthzServer2(bob));
        }

        [Fact]
        public async Task ClientSpecificMessageIsSealedWithTheSessionOfTheToken()
        {
            string alice = StandIn.NewUser("alice"), bob = StandIn.NewUser("bob");
            var a = new JWT("app-1", StandIn.Service.Url);
            string token = await a.FetchJWTToken(StandIn.CodeOf(alice), alice, "password");
            JWT b = await StandIn.Online(bob);

            // The body comes back exactly, without the prefix other messages carry. The 'sender|'
            // put in front gives DecryptRAWString the leading field and separator it reads, and
            // the same ask opens the message. Text that is not a token is refused with a fixed
            // message.
            Assert.Equal("for bob", Body(b.DecryptRAWString("sender|" + a.EncryptClientSpecificMessage(token, bob, "for bob", "ask-1"), "ask-1")));
            Assert.Equal("Invalid Token Detected", a.EncryptClientSpecificMessage("not a token", bob, "for bob", "ask-1"));
        }

        [Fact]
        public async Task BinaryDataRoundTrips()
        {
            string alice = StandIn.NewUser("alice"), bob = StandIn.NewUser("bob");
            JWT a = await StandIn.Online(alice), b = await StandIn.Online(bob);
            byte[] data = RandomNumberGenerator.GetBytes(40);
            string ask = await a.RetrieveASKFromTokenAuthzServer2(bob);

            byte[] sealedbytes = a.EncryptBinaryDataToDestination(data, bob);
            // Sealing adds 14 bytes, so 40 bytes become 54. Decrypted output is compared only over
            // its first data.Length bytes, through Take.
            Assert.Equal(data.Length + 14, sealedbytes.Length);
            Assert.Equal(data, b.DecryptBinaryDataFromDestination(sealedbytes, alice).Take(data.Length));
            Assert.Equal(data, b.DecryptRAWData(a.EncryptRAWData(data, bob, ask), ask).Take(data.Length));
            Assert.Equal(data, b.DecryptRAWDataV2(a.EncryptRAWDataV2(data, bob, ask), ask).Take(data.Length));
            // Data sealed with the V1 raw form does not come back intact from the V2 decryptor.
            Assert.NotEqual(data, b.DecryptRAWDataV2(a.EncryptRAWData(data, bob, ask), ask).Take(data.Length));

            byte[] block = RandomNumberGenerator.GetBytes(118);
            // On a 118-byte block, the one-shot encryptor and the streaming CreateEncryptorStrong
            // give ciphertexts that decrypt to the same bytes. The streaming encryptor throws
            // CryptographicException at either length when its destination is unknown or it was
            // built without one.
            Assert.Equal(b.DecryptBinaryDataFromDestination(a.EncryptBinaryDataToDestination(block, bob), alice), b.DecryptBinaryDataFromDestination(Transform(new CreateEncryptorStrong(ref a, bob), block), alice));
            Assert.Throws<CryptographicException>(() => Transform(new CreateEncryptorStrong(ref a, "nobody@example.com"), block));
            Assert.Throws<CryptographicException>(() => Transform(new CreateEncryptorStrong(ref a, "nobody@example.com"), data));
            Assert.Throws<CryptographicException>(() => Transform(new CreateEncryptorStrong(ref a), data));
        }

        [Theory]
        [InlineData(50)]
        [InlineData(118)]
        [InlineData(300)]
        public async Task CryptoStreamsRoundTripAnyLength(int length)
        {
            string alice = StandIn.NewUser("alice"), bob = StandIn.NewUser("bob");
            JWT a = await StandIn.Online(alice), b = await StandIn.Online(bob);
            byte[] data = RandomNumberGenerator.GetBytes(length);

            // The streaming pair must return the input exactly, not just a prefix as with the
            // one-shot calls, for each of the three lengths.
            Assert.Equal(data, Transform(new CreateDecryptorStrong(ref b, alice), Transform(new CreateEncryptorStrong(ref a, bob), data)));
        }

        /// <summary>
        /// Writes data through a CryptoStream into a MemoryStream. The inner using closes the
        /// CryptoStream before ToArray, which flushes the final block; reading earlier would miss
        /// it. Closing also closes the MemoryStream, but ToArray still works on a closed
        /// MemoryStream.
        /// </summary>
        static byte[] Transform(ICryptoTransform transform, byte[] data)
        {
            using var output = new MemoryStream();
            using (var stream = new CryptoStream(output, transform, CryptoStreamMode.Write))
                stream.Write(data, 0, data.Length);
            return output.ToArray();
        }

        [Fact]
        public async Task EncryptedHttpReachesADestinationThatAnswersEncrypted()
        {
            string alice = StandIn.NewUser("alice"), bob = StandIn.NewUser("bob");
            JWT a = await StandIn.Online(alice), b = await StandIn.Online(bob);
            // Binding to port 0 lets the system pick a free port. The listener is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var destination = new HttpListener();
            destination.Prefixes.Add(url + "/");
            destination.Start();
            // The destination answers each request on a background task while the listener is
            // running.
            _ = Task.Run(async () =>
            {
                while (destination.IsListening)
                {
                    HttpListenerContext context = await destination.GetContextAsync();
                    // The request path is itself an encrypted text message with '%' written as
                    // '!', so that is reversed before URL-decoding. The part of its body after '
                    // :' is the original path and query.
                    string message = WebUtility.UrlDecode(context.Request.RawUrl.Substring(1).Replace("!", "%"));
                    string path = b.DecryptTextMessage(message);
                    string sender = b.FetchEncryptedUserIDFromMessage(message);
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    // The reply names the path, the decrypted request body and the Content-Type,
                    // so one string checks all three. Both bodies pass through the streaming
                    // transforms, keyed on the sender read from the path message.
                    byte[] answer = Encoding.UTF8.GetBytes(Body(path).Split(" :")[1] + " got " + Encoding.UTF8.GetString(Transform(new CreateDecryptorStrong(ref b, sender), body.ToArray())) + " as " + context.Request.ContentType);
                    // The Provider header together with a sealed body is the answer shape the
                    // client side opens; the asserts receive plain text.
                    context.Response.Headers.Add("Provider", "ZaldaDor-Encrypted");
                    byte[] sealedanswer = Transform(new CreateEncryptorStrong(ref b, sender), answer);
                    context.Response.OutputStream.Write(sealedanswer, 0, sealedanswer.Length);
                    context.Response.Close();
                }
            });
            var client = new HttpClient(new ClientHandler(ref a, bob));
            // handlerdestination is set as well as the handler's own destination. The byte-array
            // content below names no destination and still reaches it.
            a.handlerdestination = bob;

            // Giving a media type yields the header 'text/csv; charset=utf-8'. Content built
            // without one, as in the next two posts, arrives with an empty Content-Type.
            var reply = await client.PostAsync(url + "/orders?id=7", new ZaldaDorStringContent("ping", Encoding.UTF8, "text/csv", ref a, bob));
            Assert.Equal("/orders?id=7 got ping as text/csv; charset=utf-8", await reply.Content.ReadAsStringAsync());
            reply = await client.PostAsync(url + "/bytes", new ZaldaDorByteArrayContent(Encoding.UTF8.GetBytes(new string('x', 200)), ref a));
            Assert.Equal("/bytes got " + new string('x', 200) + " as ", await reply.Content.ReadAsStringAsync());
            reply = await client.PostAsync(url + "/127", new ZaldaDorStringContent("ping", ref a, bob));
            Assert.Equal("/127 got ping as ", await reply.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task OwnDataIsProtectedForThisUserOnly()
        {
            string alice = StandIn.NewUser("alice"), bob = StandIn.NewUser("bob");
            JWT a = await StandIn.SignIn(alice), b = await StandIn.SignIn(bob);

            string protectedtext = a.ProtectMessage("my notes");
            // Protected text opens only for the user who made it, and another user gets an empty
            // string. A client that never signed in cannot protect at all.
            Assert.Equal("my notes", Body(a.DechipherMessage(protectedtext)));
            Assert.Equal("", b.DechipherMessage(protectedtext));
            Assert.Equal("Unable To Protect Message", new JWT("app-1", StandIn.Service.Url).ProtectMessage("my notes"));
            // GetClientHash is the uppercase hex SHA-512 of the running process's main module
            // file.
            Assert.Equal(Convert.ToHexString(SHA512.HashData(File.ReadAllBytes(Process.GetCurrentProcess().MainModule.FileName))), a.GetClientHash());
        }
    }
}
