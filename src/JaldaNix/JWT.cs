/*
 * Reads header values out of JWTs and holds one client's session state against a token server and
 * its sign-in service. The constructor must run first: it clears the session strings, picks the
 * service base URLs and creates the ask client. Every header reader goes through
 * ReadHeaderFromJWT, so a bad token or a missing header always yields "" rather than an exception.
 * The time values kgt and exp are minutes since 1970. GetASMSharedKey keeps its key in fields, so
 * later calls reuse it instead of fetching again.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ZaldaDorASKClientLibrary.ZaldaDor;

namespace JaldaNix
{
    public partial class JWT
    {
        string vendorserviceurl;
        string zaldadorserviceurl;

        /// <summary>
        /// A client of the token server at tokenserverurl. The vendor's services keep their fixed
        /// addresses unless ZALDADOR_SERVICE_URL names another one.
        /// </summary>
        public JWT(string clientid, string tokenserverurl)
        {
            this.clientid = clientid;
            this.tokenserverurl = tokenserverurl;
            _payload = new Dictionary<string, Object>();
            destinationkeys = new Dictionary<string, string>();
            pkcelist = new Dictionary<string, string>();
            // The ??= keeps any client already assigned instead of replacing it.
            httpClient ??= new HttpClient();
            // Every session string starts as "", which later code such as GetASMSharedKey treats
            // as "not set yet".
            sessiontoken = clientcode = dynamicuserid = selectedcaptcha = captchacode = secretcode = "";
            codeverifier = codechallenge = clientscope = requestedscope = asmkgt = asmsharedkey = pk = "";
            ALEModeCount = 5;
            protectionhash ??= GetClientHash();
            string serviceurl = Environment.GetEnvironmentVariable("ZALDADOR_SERVICE_URL");
            vendorserviceurl = string.IsNullOrEmpty(serviceurl) ? "https://api.vendor.example" : serviceurl.TrimEnd('/');
            zaldadorserviceurl = string.IsNullOrEmpty(serviceurl) ? "https://api.zaldador.example" : serviceurl.TrimEnd('/');
            InternalHEClient2 = new ASKClient("", clientid, "");
        }

        private static string ReadHeaderFromJWT(string token, string header)
        {
            try
            {
                JwtSecurityToken ReadJWTToken = new JwtSecurityTokenHandler().ReadToken(token) as JwtSecurityToken;
                object KeyObject = "";
                // When the header is absent, TryGetValue leaves KeyObject null, ToString throws,
                // and the catch returns "". Unparsable tokens end the same way.
                ReadJWTToken.Header.TryGetValue(header, out KeyObject);
                return KeyObject.ToString();
            }
            catch
            {
                return "";
            }
        }

        public string GetUserAuthSharedkeyFromJWT(string token) => ReadHeaderFromJWT(token, "AuthSharedkey");

        public string GetLoginTokenFromJWT(string token) => ReadHeaderFromJWT(token, "LoginToken");

        public string GetUserResourceFromJWT(string token) => ReadHeaderFromJWT(token, "Resource");

        public string GetResourceNameFromJWT(string token) => ReadHeaderFromJWT(token, "issuer");

        public string GetCaptchaIDFromJWT() => ReadHeaderFromJWT(sessiontoken, "CaptchaId");

        /// <summary>
        /// The key generation time, in minutes since 1970; 0 when the token has none.
        /// </summary>
        public long GetKGTFromJWT(string token)
        {
            long kgt = 0;
            // A missing or non-numeric header fails TryParse, which leaves kgt at 0.
            long.TryParse(ReadHeaderFromJWT(token, "kgt"), out kgt);
            return kgt;
        }

        /// <summary>
        /// The "exp" header is in minutes since 1970. A token without one counts as expired.
        /// </summary>
        public bool IsJWTExpired(string token)
        {
            long exp = 0;
            // An unreadable token gives "", which fails to parse, so it counts as expired.
            if (!long.TryParse(ReadHeaderFromJWT(token, "exp"), out exp))
                return true;
            // For example, with exp = 1000, any moment later than 1000 minutes after 1970 returns
            // true.
            return (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMinutes > exp;
        }

        private static string Reverse(string text)
        {
            return new string(text.Reverse().ToArray());
        }

        private static string FetchRandomPassword()
        {
            // Draws 32 characters from the given alphabet with a cryptographic random source.
            return RandomNumberGenerator.GetString("abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789!#$%^@", 32);
        }

        /// <summary>
        /// The key this resource (Issuer) shares with peer for the key generation time kgt.
        /// </summary>
        private string FetchSharedKey(string peer, long kgt)
        {
            try
            {
                // Any exception from the lookup turns into "", so callers must check for an empty
                // key.
                return HEClient.GetSharedKey(peer, kgt);
            }
            catch
            {
                return "";
            }
        }

        public string RetrieveASKFromTokenAuthzServer(string destination)
        {
            // Blocks the calling thread until the asynchronous version finishes.
            return RetrieveASKFromTokenAuthzServer2(destination).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Reads this client's code from the token server into clientcode.
        /// </summary>
        private void InitiateZaldaDorSession()
        {
            // A null code is stored as "", so clientcode is never null after this call.
            clientcode = FetchExternalClientcode(tokenserverurl + "/api/clientcode").ConfigureAwait(false).GetAwaiter().GetResult() ?? "";
        }

        /// <summary>
        /// The key shared with the sign-in service, made once: a random key wrapped with the
        /// service's RSA public key. The wrapped key is kept in asmkgt; "" when the service can't
        /// be reached.
        /// </summary>
        private async Task<string> GetASMSharedKey()
        {
            // A non-empty key means an earlier call already succeeded, so no request is made.
            if (asmsharedkey != "")
                return asmsharedkey;
            try
            {
                pk = await PerformHttpGetRequest("", vendorserviceurl + "/fetch-asm-publickey", "", "").ConfigureAwait(false);
                if (pk == "")
                    return "";
                string key = FetchRandomPassword();
                asmkgt = RsaEncryptor.EncryptData(pk, key);
                pkissuedat = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMinutes;
                // Set only after the fetch and the encryption succeed. After a failure the field
                // stays "", and the next call tries again.
                asmsharedkey = key;
                asminit = true;
                return asmsharedkey;
            }
            catch
            {
                return "";
            }
        }
    }
}
