/*
 * Reads values out of the session token and other JWTs, validates incoming tokens, and builds
 * signed, encrypted tokens. Readers either parse the session payload from ValidateTokenInternal
 * and pick one field, or read one header with JwtSecurityTokenHandler.ReadToken, which parses
 * without checking signatures. They return a fallback string instead of throwing.
 * ValidateTokenDirect fetches a shared key, decrypts the signing key from the kid header, verifies
 * HS256 and decrypts the encrypted claim. The two builders share the _payload dictionary and the
 * issuedat field, refilling their claims on each call, encrypting the payload JSON into one claim
 * and signing with a random password whose encrypted form travels in kid.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Linq;
using Newtonsoft.Json;
using Jose;
using ZaldaDorASKClientLibrary;
using System.IdentityModel.Tokens.Jwt;
using System.IdentityModel.Tokens;

namespace JaldaNix
{    
    public partial class JWT
    {
       
        /// <summary>
        /// clientscope acts as a cache: a non-empty value returns at once. Only a successful read
        /// stores a value. A failure returns DEFAULT without storing it, so the next call reads the
        /// session again.
        /// </summary>
        public string FetchClientScope()
        {

            if (clientscope.Length > 0)
            {
                return clientscope;
            }
            string PayloadToken = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
            dynamic jsonpayload = null;

            try
            {
                jsonpayload = JsonConvert.DeserializeObject(PayloadToken);
                // CRLF pairs are stripped from Scopes before caching, while a lone CR or LF
                // remains.
                clientscope = ((string)jsonpayload["Scopes"]).Replace("\r\n", "");
                return clientscope;
            }
            catch
            {
                return "DEFAULT";
            }

        }
        /// <summary>
        /// When the ClientID header is missing, KeyObject becomes null and ToString throws, so the
        /// catch returns an empty string, the same result as for an unreadable token.
        /// </summary>
        public string GetClientIdTokenFromJWT(string token)
        {
            try
            {
                var JWTHandler = new JwtSecurityTokenHandler();
                JwtSecurityToken ReadJWTToken = JWTHandler.ReadToken(token) as JwtSecurityToken;
                object KeyObject = "";
                ReadJWTToken.Header.TryGetValue("ClientID", out KeyObject);
                return KeyObject.ToString();
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Uses the same pattern for the UserIdentifier header, returning an empty string when the
        /// header is missing or the token is unreadable.
        /// </summary>
        public string GetUserIdentifierTokenFromJWT(string token)
        {
            try
            {
                var JWTHandler = new JwtSecurityTokenHandler();
                JwtSecurityToken ReadJWTToken = JWTHandler.ReadToken(token) as JwtSecurityToken;
                object KeyObject = "";
                ReadJWTToken.Header.TryGetValue("UserIdentifier", out KeyObject);
                return KeyObject.ToString();
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Unlike the client scope, GPTURL is not cached, so every call re-reads the session
        /// payload. An unparsable payload returns an empty string.
        /// </summary>
        public string FetchGPTURL()
        {

            string PayloadToken = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken)); 
            dynamic jsonpayload = null;

            try
            {
                jsonpayload = JsonConvert.DeserializeObject(PayloadToken);
                return jsonpayload["GPTURL"];
            }
            catch
            {
                return "";
            }

        }
        /// <summary>
        /// Re-reads the session payload for APPCONTACT on each call, and parse failures return an
        /// empty string.
        /// </summary>
        public string FetchAPPCONTACT()
        {
            string PayloadToken = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
            dynamic jsonpayload = null;

            try
            {
                jsonpayload = JsonConvert.DeserializeObject(PayloadToken);
                return jsonpayload["APPCONTACT"];
            }
            catch
            {
                return "";
            }

        }

        /// <summary>
        /// The key is the lowercase appname, unlike the uppercase keys read above.
        /// </summary>
        public string FetchAppName()
        {
            string PayloadToken = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
            dynamic jsonpayload = null;

            try
            {
                jsonpayload = JsonConvert.DeserializeObject(PayloadToken);
                return jsonpayload["appname"];
            }
            catch
            {
                return "";
            }

        }

        /// <summary>
        /// Reads the unsecured header of the session token, not of any passed token. Lowercasing
        /// turns a boolean False into false. A missing header or an unreadable token yields true,
        /// which forces the alternate path in ValidateTokenDirect.
        /// </summary>
        public string IsJWTSecure()
        {
            try
            {
                var JWTHandler = new JwtSecurityTokenHandler();
                JwtSecurityToken ReadJWTToken = JWTHandler.ReadToken(sessiontoken) as JwtSecurityToken;
                object KeyObject = "";
                ReadJWTToken.Header.TryGetValue("unsecured", out KeyObject);
                return KeyObject.ToString().ToLower();
            }
            catch
            {
                return "true";
            }
        }
        /// <summary>
        /// Returns the isv2 header as text without lowercasing, and false when the header is
        /// missing or the token is unreadable.
        /// </summary>
        public string IsJWTV2(string token)
        {
            try
            {
                var JWTHandler = new JwtSecurityTokenHandler();
                JwtSecurityToken ReadJWTToken = JWTHandler.ReadToken(token) as JwtSecurityToken;
                object KeyObject = "";
                ReadJWTToken.Header.TryGetValue("isv2", out KeyObject);
                return KeyObject.ToString();
            }
            catch
            {
                return "false"; 
            }
        }
        /// <summary>
        /// Returns the session payload's aud value, or an empty string if the payload cannot be
        /// parsed.
        /// </summary>
        public string FetchResourceIdentity()
        {
            string PayloadToken = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
            dynamic jsonpayload = null;

            try
            {
                jsonpayload = JsonConvert.DeserializeObject(PayloadToken);
                return jsonpayload["aud"];
            }
            catch
            {
                return "";
            }

        }
        /// <summary>
        /// Returns the decrypted payload JSON of token, or a string starting with Error:. The steps
        /// are an expiry check, a shared key from FetchSharedKey for the token's resource and kgt,
        /// and a signing key decrypted from the kid header. Then Jose.JWT.Decode verifies the HS256
        /// signature with that key, and the encrypted claim is decrypted with the shared key.
        /// </summary>
        public string ValidateTokenDirect(string token)
        {
            using (SHA256 hasher = SHA256.Create())
            {
                try
                {
                    if (IsJWTExpired(token) != true)
                    {                      
                            var JWTHandler = new JwtSecurityTokenHandler();
                            JwtSecurityToken ReadJWTToken = JWTHandler.ReadToken(token) as JwtSecurityToken;
                            string ServerFetchedSharedKey = FetchSharedKey(GetResourceNameFromJWT(token), GetKGTFromJWT(token));

                            if (ServerFetchedSharedKey != "")
                            {
                                // kid carries the signing password encrypted under the shared key,
                                // as the two builders below place it.
                                string signingkey = fetchbody(HEClient.DecryptMessageUsingSharedKey(ReadJWTToken.Header.Kid, ServerFetchedSharedKey));
 
                                if (signingkey.Trim() == "")
                            {
                                return "Error: Invalid Signing Key Detected. JWT Verification Failed";
                            }
                            bool alternateverification = false;
                            // Only a session unsecured value of exactly false allows the plain
                            // path. Any other value, including the true fallback, goes straight to
                            // the alternate path.
                            if (IsJWTSecure() == "false")
                            {
                                alternateverification = false;
                            }
                            else
                            {
                                alternateverification = true;
                            }


                            // We Attempt V1 Look Up First
                            string PayloadToken = "";
                            if (alternateverification == false)
                            {
                                // On the plain path any failure sets alternateverification instead
                                // of returning, so the alternate path gets a second try.
                                try
                                {
                                    dynamic jsonpayload = JsonConvert.DeserializeObject(Jose.JWT.Decode(token, System.Text.Encoding.UTF8.GetBytes(signingkey), JwsAlgorithm.HS256));
                                    PayloadToken = fetchbody(HEClient.DecryptMessageUsingSharedKey(jsonpayload["encrypted"].ToString(), ServerFetchedSharedKey));
                                }
                                catch
                                {
                                    alternateverification = true;
                                }

                            }
                            if (alternateverification == true)
                            {
                                try
                                {
                                    // The alternate path also requires the decrypted
                                    // signingkeyhash to equal Get512EncodedHash of the signing
                                    // key, which ties the encrypted payload to the key in kid.
                                    Dictionary<string, object> securedpayload = JsonConvert.DeserializeObject<Dictionary<string, object>>(Jose.JWT.Decode(token, System.Text.Encoding.UTF8.GetBytes(signingkey), JwsAlgorithm.HS256));
                                    PayloadToken = fetchbody(HEClient.DecryptMessageUsingSharedKey(securedpayload.GetValueOrDefault("encrypted").ToString(), ServerFetchedSharedKey));
                                    dynamic payloadobj = JsonConvert.DeserializeObject(PayloadToken);
                                    if (payloadobj["signingkeyhash"].ToString().Trim() == Get512EncodedHash(signingkey).Trim())
                                    {
                                        return PayloadToken;
                                    }
                                    return "Error: JWT Alternate Verification Failed. Signature Mismatch Detected";
                                }
                                catch(System.Exception e)
                                {
                                    return "Error: JWT Alternate Verification Failed [" + e.Message + "]";
                                }

                            }

                            // This is reached only after the plain path succeeds, and PayloadToken
                            // holds the decrypted claim JSON.
                            return PayloadToken;
                        }
                        else
                            return "Error: Missing Shared Key";

                    }
                    else
                        return "Error: JWT Expired.";

                }
                catch (Exception e)
                {
                    return "Error: JWT Verification Failed ["+e.Message+"]";
                }
            }
        }

      


        /// <summary>
        /// Builds a token for Audience from the shared _payload. The registered claims are removed
        /// first so they can be re-added fresh, while other items set by callers stay in the
        /// payload. issuedat and exp are in Unix minutes, with exp = kgt + ExpiryInMinutes, while
        /// nbf is in Unix seconds.
        /// </summary>
        public string CreateEncryptedUAKUsingSharedKey(string Audience, int ExpiryInMinutes, long kgt, string sharedkey, string logintoken, string resource, string authsk, string captchaid)
        {
            using (SHA256 hasher = SHA256.Create())
            {
                try
                {
           
                    _payload.Remove("iss");
                    _payload.Remove("aud");
                    _payload.Remove("iat");
                    _payload.Remove("nbf");
                    _payload.Remove("exp");
                    _payload.Remove("kgt");
                    _payload.Remove("signingkeyhash");
                   
                }
                catch
                {

                }
                // issuedat is rounded to the nearest minute and stored in the shared field. For
                // example, kgt 1000 and ExpiryInMinutes 5 accept issuedat up to 1005, and at 1006
                // the expired message is returned.
                issuedat = (long)Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalMinutes);
                if (issuedat > kgt + ExpiryInMinutes)
                {
                    return "Error: Client Code has expired. Use a different client code";
                }
                // An empty shared key or a kgt of 0 returns the generic error instead of a token.
                if (sharedkey != "" && kgt != 0)
                {
                    _payload.Add("iss", Issuer);
                    _payload.Add("aud", Audience);
                    _payload.Add("iat", issuedat);
                    _payload.Add("nbf", (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                    _payload.Add("exp", kgt + ExpiryInMinutes);
                    // A fresh random password signs each token. The payload keeps only its hash
                    // and kid its encrypted form, which is how ValidateTokenDirect recovers and
                    // checks it.
                    string RandomPass = FetchRandomPassword();
                    _payload.Add("signingkeyhash", Get512EncodedHash(RandomPass));
                    string payloadjsonbefore = JsonConvert.SerializeObject(_payload);
                    // The whole claims JSON is encrypted into one encrypted claim, so the signed
                    // body exposes nothing else.
                    Dictionary<string, object> secPayload = new Dictionary<string, object>
                {
                    { "encrypted", HEClient.EncryptMessageUsingSharedKey(Audience, payloadjsonbefore.Trim(), sharedkey) }
                };


                    string jsonTokenSecure = "";

                    try
                    {
                        // These headers travel unencrypted apart from kid. unsecured false is the
                        // value IsJWTSecure reads back when this token is the session token.
                        Dictionary<string, object> extraHeaders = new Dictionary<string, object>
                        {
                            { "kid", HEClient.EncryptMessageUsingSharedKey(Audience, RandomPass, sharedkey) },
                            { "issuer", Issuer},
                            { "typ", "JOSE"},
                            { "channelSecurityContext", "ZaldaDorEncryption"},
                            { "iat", issuedat },
                            { "exp", kgt + ExpiryInMinutes},
                            { "kgt", kgt},
                            { "LoginToken", logintoken },
                            { "Resource", resource},
                            { "AuthSharedkey",authsk},
                            { "CaptchaId", captchaid},
                            { "unsecured", false}
                        };

                        jsonTokenSecure = Jose.JWT.Encode(secPayload, System.Text.Encoding.UTF8.GetBytes(RandomPass), JwsAlgorithm.HS256, extraHeaders);

                    }
                    catch
                    {
                        // An encoding failure returns an error text in place of the token.
                        jsonTokenSecure = "Error: Unable to Generate JSON Web Token. Try again...";

                    }


                    return jsonTokenSecure;
                }
                else
                    return "Error: Unable to Generate JSON Web Token. Try again...";
            }
        }

        /// <summary>
        /// Works like CreateEncryptedUAKUsingSharedKey, but sets the unsecured header to true and
        /// adds headerhash and alg to the payload. This binds the header values into the encrypted
        /// payload.
        /// </summary>
        public string SignDocument(string Audience, int ExpiryInMinutes, long kgt, string sharedkey, string logintoken, string resource, string authsk, string captchaid)
        {
            using (SHA256 hasher = SHA256.Create())
            {
                try
                {

                    _payload.Remove("iss");
                    _payload.Remove("aud");
                    _payload.Remove("iat");
                    _payload.Remove("nbf");
                    _payload.Remove("exp");
                    _payload.Remove("kgt");
                    _payload.Remove("signingkeyhash");
                    // headerhash and alg are cleared as well, because this method adds them below
                    // on every call.
                    _payload.Remove("headerhash");
                    _payload.Remove("alg");

                }
                catch
                {

                }
                issuedat = (long)Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalMinutes);
                if (issuedat > kgt + ExpiryInMinutes)
                {
                    return "Error: Client Code has expired. Use a different client code";
                }
                if (sharedkey != "" && kgt != 0)
                {
                    _payload.Add("iss", Issuer);
                    _payload.Add("aud", Audience);
                    _payload.Add("iat", issuedat);
                    _payload.Add("nbf", (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                    _payload.Add("exp", kgt + ExpiryInMinutes);
                    string RandomPass = FetchRandomPassword();
                    _payload.Add("signingkeyhash", Get512EncodedHash(RandomPass));


                    // Generate Active Request Header
 
                    Dictionary<string, object> extraHeaders = new Dictionary<string, object>
                        {
                            { "kid", HEClient.EncryptMessageUsingSharedKey(Audience, RandomPass, sharedkey) },
                            { "issuer", Issuer},
                            { "typ", "JOSE"},
                            { "channelSecurityContext", "ZaldaDorEncryption"},
                            { "iat", issuedat },
                            { "exp", kgt + ExpiryInMinutes},
                            { "kgt", kgt},
                            { "LoginToken", logintoken },
                            { "Resource", resource},
                            { "AuthSharedkey",authsk},
                            { "CaptchaId", captchaid},
                            { "unsecured", true}
                        };

                    // Headers are sorted by key and serialized without indentation before hashing,
                    // so the hash depends only on the keys and values, not on insertion order.
                    // Changing any header entry above changes headerhash.
                    var headerhash = Get512EncodedHash(Newtonsoft.Json.JsonConvert.SerializeObject(extraHeaders.OrderBy(kvp => kvp.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value), Newtonsoft.Json.Formatting.None));
                    _payload.Add("headerhash", headerhash);
                    // alg is recorded in the payload as HS256, matching the algorithm passed to
                    // Encode below.
                    _payload.Add("alg", "HS256");
                    string payloadjsonbefore = JsonConvert.SerializeObject(_payload);
                    Dictionary<string, object> secPayload = new Dictionary<string, object>
                    {
                        { "encrypted", HEClient.EncryptMessageUsingSharedKey(Audience, payloadjsonbefore.Trim(), sharedkey) }
                    };


                    string jsonTokenSecure = "";

                    try
                    {
                        // Any failure here returns an error text instead of the token.
                        jsonTokenSecure = Jose.JWT.Encode(secPayload, System.Text.Encoding.UTF8.GetBytes(RandomPass), JwsAlgorithm.HS256, extraHeaders);

                    }
                    catch
                    {
                        jsonTokenSecure = "Error: Unable to Generate JSON Web Message. Try again...";

                    }


                    return jsonTokenSecure;
                }
                else
                    return "Error: Unable to Generate JSON Web Mesage, Try again...";
            }
        }
}
}
