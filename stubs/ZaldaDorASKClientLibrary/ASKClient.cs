// Stand-in for the vendor's ASK client library (ZaldaDorASKClientLibrary.ZaldaDor.ASKClient),
// which no package registry serves. It is not the vendor's code: it holds only the members that
// JaldaNix calls, written from those callers, and does real AES cryptography on this machine.
// - Messages are a JSON envelope {"SENDER", "RECEIVER", "BODY"} sealed with AES-GCM under a key
//   derived from the given shared key; the V2 forms derive another key. A UAK is carried by the
//   callers but not needed: the receiver opens a message with the shared key alone.
// - Raw data is a 12-byte nonce and AES-CTR over the data and 2 marker bytes (n -> n + 14 bytes;
//   decrypting gives n + 2 bytes). The last 2 cipher bytes may be lost without harm.
// - GetSharedKey stands in for the vendor's key service: the same key for (a, b, kgt) and
//   (b, a, kgt), derived from a secret of this stand-in.
// - GetCaptchaForCaptchaId makes a captcha locally; its "image" is the answer in plain text.
// - GetSharedKeyForClientApp posts to the stand-in service at ZALDADOR_SERVICE_URL.
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ZaldaDorASKClientLibrary.ZaldaDor
{
    public class ASKClient
    {
        static readonly byte[] keyservicesecret = SHA256.HashData(Encoding.UTF8.GetBytes("ZaldaDor key service stand-in"));
        static readonly byte[] rawmarker = { 0x5A, 0x44 };
        static readonly HttpClient httpclient = new HttpClient();

        string logintoken;
        string resource;
        string owner;
        string rapidapikey = "";
        bool direct;

        public ASKClient(string LoginToken, string issuer, string Password) : this(LoginToken, issuer, "", Password, false)
        {
        }

        public ASKClient(string LoginToken, string resource, string owner, string Password, bool primary)
        {
            logintoken = LoginToken ?? "";
            this.resource = resource ?? "";
            this.owner = owner ?? "";
        }

        public void SetRapidAPIKey(string apikey) => rapidapikey = apikey ?? "";

        public void EnableDirect() => direct = true;

        public void SetLoginToken(string LoginToken) => logintoken = LoginToken ?? "";

        public void SetResource(string resource) => this.resource = resource ?? "";

        public string EncryptMessageUsingSharedKey(string audience, string message, string sharedkey) => Seal(resource, audience, message, sharedkey, "v1");

        public string DecryptMessageUsingSharedKey(string encryptedmessage, string sharedkey) => Open(encryptedmessage, sharedkey, "v1");

        public string EncryptMessageUsingSharedKeyV2(string audience, string message, string sharedkey) => Seal(resource, audience, message, sharedkey, "v2");

        public string DecryptMessageUsingSharedKeyV2(string encryptedmessage, string sharedkey) => Open(encryptedmessage, sharedkey, "v2");

        public string EncryptMessageUsingUAK(string audience, string message, string uak, string sharedkey) => Seal(resource, audience, message, sharedkey, "v1");

        public string DecryptMessageForUAK(string encryptedmessage, string sharedkey) => Open(encryptedmessage, sharedkey, "v1");

        public string DecryptMessageForUAKV2(string encryptedmessage, string sharedkey) => Open(encryptedmessage, sharedkey, "v2");

        public string EncryptUserMessageUsingUAK(string sender, string destination, string message, string uak, string ask) => Seal(sender, destination, message, ask, "v1");

        public string EncryptUserMessageUsingUAKV2(string sender, string destination, string message, string uak, string ask) => Seal(sender, destination, message, ask, "v2");

        public string DecryptUserMessageUsingUAK(string encryptedmessage, string uak, string ask) => Open(encryptedmessage, ask, "v1");

        public byte[] EncryptRawUsingUAK(byte[] data, string uak, string ask) => RawTransform(data, ask, "raw-v1", true);

        public byte[] DecryptRawUsingUAK(byte[] data, string uak, string ask) => RawTransform(data, ask, "raw-v1", false);

        public byte[] EncryptRawUsingUAKV2(byte[] data, string uak, string ask) => RawTransform(data, ask, "raw-v2", true);

        public byte[] DecryptRawUsingUAKV2(byte[] data, string uak, string ask) => RawTransform(data, ask, "raw-v2", false);

        /// <summary>
        /// The key this client's resource shares with peer for the key generation time kgt; "" when
        /// there is no peer or no time.
        /// </summary>
        public string GetSharedKey(string peer, long kgt)
        {
            if (string.IsNullOrWhiteSpace(peer) || string.IsNullOrWhiteSpace(resource) || kgt <= 0)
                return "";
            var pair = new[] { resource.Trim().ToLower(), peer.Trim().ToLower() }.OrderBy(name => name, StringComparer.Ordinal);
            return Convert.ToHexString(HMACSHA256.HashData(keyservicesecret, Encoding.UTF8.GetBytes(string.Join("|", pair) + "|" + kgt)));
        }

        /// <summary>
        /// "minutes|captcha|blob": the blob opens with the answer and the owner's email (as
        /// JWT.AES_Decrypt does) to "captchaid|timestamp|signature", the signature being the
        /// SHA-512 of resource, owner, captchaid, answer and timestamp.
        /// </summary>
        public Task<string> GetCaptchaForCaptchaId(string captchaid)
        {
            string answer = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
            long minutes = (long)Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMinutes);
            string timestamp = DateTime.UtcNow.Ticks.ToString();
            string signature = Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(resource.Trim().ToLower() + owner.Trim().ToLower() + captchaid.Trim() + answer + timestamp)));
            var derived = new Rfc2898DeriveBytes(answer + Reverse(owner) + Reverse(answer), Encoding.ASCII.GetBytes(owner), 16861);
            using Aes aes = Aes.Create();
            aes.Key = derived.GetBytes(32);
            byte[] blob = aes.EncryptCbc(Encoding.UTF8.GetBytes(captchaid + "|" + timestamp + "|" + signature), derived.GetBytes(16));
            return Task.FromResult(minutes + "|" + answer + "|" + Convert.ToBase64String(blob));
        }

        /// <summary>
        /// Posts the client's JWT to the service and returns its reply, "" when it can't be reached.
        /// </summary>
        public async Task<string> GetSharedKeyForClientApp(string jwt)
        {
            try
            {
                string serviceurl = Environment.GetEnvironmentVariable("ZALDADOR_SERVICE_URL");
                var request = new HttpRequestMessage(HttpMethod.Post, (string.IsNullOrEmpty(serviceurl) ? "https://api.zaldador.example" : serviceurl.TrimEnd('/')) + "/fetch-clientapp-sharedkey");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", logintoken);
                if (!direct && rapidapikey != "")
                    request.Headers.Add("X-RapidAPI-Key", rapidapikey);
                request.Content = new StringContent(jwt, Encoding.UTF8, "application/text");
                var response = await httpclient.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch
            {
                return "";
            }
        }

        static byte[] DeriveKey(string sharedkey, string label) => SHA256.HashData(Encoding.UTF8.GetBytes(label + "|" + sharedkey));

        static string Seal(string sender, string receiver, string body, string sharedkey, string label)
        {
            try
            {
                byte[] plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { SENDER = sender, RECEIVER = receiver, BODY = body }));
                byte[] sealedbytes = new byte[12 + 16 + plain.Length];
                RandomNumberGenerator.Fill(sealedbytes.AsSpan(0, 12));
                using var gcm = new AesGcm(DeriveKey(sharedkey, label), 16);
                gcm.Encrypt(sealedbytes.AsSpan(0, 12), plain, sealedbytes.AsSpan(28), sealedbytes.AsSpan(12, 16));
                return Convert.ToBase64String(sealedbytes);
            }
            catch
            {
                return "";
            }
        }

        static string Open(string encryptedmessage, string sharedkey, string label)
        {
            try
            {
                byte[] sealedbytes = Convert.FromBase64String(encryptedmessage);
                byte[] plain = new byte[sealedbytes.Length - 28];
                using var gcm = new AesGcm(DeriveKey(sharedkey, label), 16);
                gcm.Decrypt(sealedbytes.AsSpan(0, 12), sealedbytes.AsSpan(28), sealedbytes.AsSpan(12, 16), plain);
                return Encoding.UTF8.GetString(plain);
            }
            catch
            {
                return "";
            }
        }

        static byte[] RawTransform(byte[] data, string ask, string label, bool encrypt)
        {
            try
            {
                byte[] nonce = new byte[12];
                byte[] text;
                if (encrypt)
                {
                    RandomNumberGenerator.Fill(nonce);
                    text = data.Concat(rawmarker).ToArray();
                }
                else
                {
                    Array.Copy(data, nonce, 12);
                    text = data.Skip(12).ToArray();
                }
                // AES-CTR: the key stream is AES over nonce|counter blocks, XORed with the text.
                byte[] counters = new byte[(text.Length + 15) / 16 * 16];
                for (int block = 0; block < counters.Length / 16; block++)
                {
                    nonce.CopyTo(counters, block * 16);
                    System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(counters.AsSpan(block * 16 + 12), block);
                }
                using Aes aes = Aes.Create();
                aes.Key = DeriveKey(ask, label);
                byte[] keystream = aes.EncryptEcb(counters, PaddingMode.None);
                byte[] result = text.Select((b, i) => (byte)(b ^ keystream[i])).ToArray();
                return encrypt ? nonce.Concat(result).ToArray() : result;
            }
            catch
            {
                return Array.Empty<byte>();
            }
        }

        static string Reverse(string text) => new string(text.Reverse().ToArray());
    }
}
