/*
 * Builds and checks JWTs whose HS256 signing key travels in the header's kid, encrypted under a
 * resource shared key, and whose claims travel encrypted under a single "encrypted" claim.
 * CreateEncryptedJWTTokenUsingUAK signs with a fresh random password and stores that password's
 * Get512EncodedHash inside the encrypted payload. ValidateTokenWithoutPersistance reverses the
 * steps: it looks up the shared key, decrypts kid to recover the signing key, verifies the
 * signature and decrypts the payload, and in alternate mode also compares the hash. Both fetch
 * methods build their request from the shared payload items, so they discard whatever items the
 * caller had added. Failures are returned as strings beginning with "Error:" or as "", not thrown.
 */
using Jose;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Security.Cryptography;
using System.IdentityModel.Tokens.Jwt;
using ZaldaDorASKClientLibrary.ZaldaDor;
using System.Security.Authentication;
using System.Threading.Tasks;
using DeviceId;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace JaldaNix
{
    public partial class JWT
    {
        /// <summary>
        /// Returns the decrypted payload text or a string starting with "Error:", so callers must
        /// check the prefix. Any exception from reading the token, fetching the key or decrypting
        /// ends in the outer catch as a verification error.
        /// </summary>
        public string ValidateTokenWithoutPersistance(string token)
        {
            using (var sha256 = SHA256.Create())
            {
                try
                {
                    // Expiry is checked first, so an expired token never triggers a shared key
                    // lookup.
                    if (!IsJWTExpired(token))
                    {
                        var securityToken = new JwtSecurityTokenHandler().ReadToken(token) as JwtSecurityToken;

                        // The resource name and kgt are read from the not-yet-verified token. The
                        // signature is only checked later, with a key recovered through this
                        // shared key.
                        string SharedKey = FetchSharedKey(GetResourceNameFromJWT(token), GetKGTFromJWT(token));


                        if (SharedKey != "")
                        {

                            // kid holds the signing key encrypted with the shared key. The
                            // decryption result is a JSON envelope whose BODY fetchbody extracts,
                            // and any failure there becomes "", which is rejected just below.
                            string signingKey = fetchbody(HEClient.DecryptMessageUsingSharedKey(securityToken.Header.Kid, SharedKey));

                            if (signingKey.Trim() == "")
                                return "Error: Invalid Signing Key Detected. JWT Verification Failed";

                            bool alternateverification = false;

                            // IsJWTSecure returns a string, and only the exact value "false" tries
                            // the plain path first. Any other value goes straight to alternate
                            // verification.
                            if (IsJWTSecure() == "false")
                            {
                                alternateverification = false;
                            }
                            else
                            {
                                alternateverification = true;
                            }

                            string Plaintext = "";

                            if (!alternateverification)
                            {
                                try
                                {
                                    // Jose.JWT.Decode throws when the HS256 signature does not
                                    // match the recovered key. A missing "encrypted" claim makes
                                    // ToString throw. Either failure falls through to alternate
                                    // verification instead of returning an error.
                                    var securedpayloaddecoded = JsonConvert.DeserializeObject<Dictionary<string, object>>(Jose.JWT.Decode(token, Encoding.UTF8.GetBytes(signingKey), JwsAlgorithm.HS256));

                                    Plaintext = fetchbody(HEClient.DecryptMessageUsingSharedKey(securedpayloaddecoded.GetValueOrDefault("encrypted").ToString(), SharedKey));

                                }
                                catch
                                {
                                    alternateverification = true;
                                }
                            }


                            // Repeats the decode and decryption, and additionally requires the
                            // plaintext to be JSON whose signingkeyhash equals the hash of the
                            // signing key, as the creator stores it.
                            if (alternateverification)
                            {

                                try
                                {
                                    var decodedpayload = Jose.JWT.Decode(token, Encoding.UTF8.GetBytes(signingKey), JwsAlgorithm.HS256);  // Fetch payload from the Compact JWT Token once its signature verifies.

                                    var securedpayloaddecoded = JsonConvert.DeserializeObject<Dictionary<string, object>>(decodedpayload);

                                    Plaintext = fetchbody(HEClient.DecryptMessageUsingSharedKey(securedpayloaddecoded.GetValueOrDefault("encrypted").ToString(), SharedKey));

                                    // Non-JSON plaintext throws here and is reported through the
                                    // catch below.
                                    var plaintexttest = JsonConvert.DeserializeObject<dynamic>(Plaintext);  // test if Plaintext is in Json format

                                    dynamic sentsignaturehash = plaintexttest["signingkeyhash"];
                                    string SigningKeyhash = Get512EncodedHash(signingKey);

                                    // Both sides are trimmed, so surrounding whitespace does not
                                    // cause a mismatch.
                                    if (sentsignaturehash.ToString().Trim() == SigningKeyhash.Trim())
                                        return Plaintext;
                                    else
                                        return "Error: JWT Alternate Verification Failed. Signature Mismatch Detected";
                                }
                                catch (Exception innererror)
                                {
                                    return "Error: JWT Alternate Verification Failed [" + innererror.Message + "]";
                                }
                            }

                            // Reached only after the plain path succeeds. Plaintext may still be
                            // "" if fetchbody could not read the envelope.
                            return Plaintext;

                        }
                        else
                            return "Error: Missing Shared Key.";

                    }
                    else
                    {
                        return "Error: JWT Expired.";
                    }

                }
                catch (Exception interror)
                {
                    return "Error: JWT Verification Failed [" + interror.Message + "]";
                }
            }
        }

        /// <summary>
        /// Parses a decrypted JSON envelope and returns its BODY field. An empty input or any parse
        /// failure yields "", and the other fields only shape the anonymous type.
        /// </summary>
        private string fetchbody(string incomingjson)
        {
            try
            {
                if (incomingjson != "")
                {
                    var anonymousTypeObject = new
                    {
                        uniqueid = "",
                        ACTION = "",
                        RESPONSE = "",
                        ISSUEREMAIL = "",
                        AUDEMAIL = "",
                        BODY = String.Empty
                    };
                    return JsonConvert.DeserializeAnonymousType(incomingjson, anonymousTypeObject).BODY.ToString();
                }

                return "";

            }
            catch { return ""; };
        }

        /// <summary>
        /// Creates a JWT whose payload is encrypted for the audience using the user access key and the resource shared key.
        /// </summary>
        public string CreateEncryptedJWTTokenUsingUAK(string source, string destination, string Audience, int ExpiryInMinutes, Int64 kgt, string uak, string resourcesharedkey)
        {
            // Returns the signed token, or the same error text whether the key or kgt is missing
            // or the encoding fails, so callers cannot tell these cases apart.
            using (var sha256 = SHA256.Create())
            {
                try
                {
                    // _payload is shared across calls. Removing these keys keeps the Add calls
                    // below from throwing on duplicates and keeps stale claims out of the
                    // encrypted payload. Remove on an absent key just returns false.
                    _payload.Remove("iss");
                    _payload.Remove("aud");
                    _payload.Remove("iat");
                    _payload.Remove("nbf");
                    _payload.Remove("exp");
                    _payload.Remove("kgt");
                    _payload.Remove("signingkeyhash");
                    _payload.Remove("issemail");
                    _payload.Remove("audemail");
                }
                catch
                {
                }

                // iat and exp are whole minutes since the Unix epoch. Example: 120 minutes after
                // the epoch with ExpiryInMinutes 5 gives iat 120 and exp 125.
                issuedat = (long)Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalMinutes); // Issued at: Calculated


                // An empty shared key or a zero kgt skips token creation and returns the generic
                // error.
                if ((resourcesharedkey != "") && (kgt != 0)) // Check if the shared key is available then proceed.
                {

                    _payload.Add("issemail", source);
                    _payload.Add("audemail", destination);
                    // This random password is the HS256 key. Only its hash goes into the payload,
                    // while kid carries the password encrypted under resourcesharedkey, so the
                    // validator can both recover it and cross-check it.
                    string randompassword = FetchRandomPassword();
                    _payload.Add("signingkeyhash", Get512EncodedHash(randompassword));
                    string payloadjson = JsonConvert.SerializeObject(_payload); // Convert the Dictionary to JSON implementation for future Use...

                    // The signed token carries only the "encrypted" claim, and every caller claim
                    // rides inside encmsg.
                    Dictionary<string, object> payload = new Dictionary<string, object>();
                    string encmsg = HEClient.EncryptMessageUsingUAK(Audience, payloadjson.Trim(), uak, resourcesharedkey);
                    payload.Add("encrypted", encmsg);

                    string Token = "";
                    try
                    {
                        // kid, issuer, times, kgt and the unsecured flag sit in the JWS header,
                        // which is covered by the signature.
                        Token = Jose.JWT.Encode(payload, Encoding.UTF8.GetBytes(randompassword), JwsAlgorithm.HS256, new Dictionary<string, object> {
                            { "kid", HEClient.EncryptMessageUsingSharedKey(Audience, randompassword, resourcesharedkey) },
                            { "issuer", Issuer },
                            { "typ", "JOSE" },
                            { "channelSecurityContext", "ZaldaDorClientAppEncryption" },
                            { "iat", issuedat },
                            { "exp", (issuedat + ExpiryInMinutes) },    // Expiry Time in Minutes...
                            { "nbf", (long)(DateTime.UtcNow.Subtract(new System.DateTime(1970, 1, 1))).TotalSeconds },
                            { "kgt", kgt },
                            { "unsecured", false }
                        });
                    }
                    catch
                    {
                        Token = "Error: Unable to Generate JSON Web Token. Try again...";
                    }

                    return Token;
                }


                return "Error: Unable to Generate JSON Web Token. Try again...";
            }
        }

        /// <summary>
        /// Uses the client credentials to request the client's shared key for the resource named in the token from the authentication service.
        /// </summary>
        public string FetchOuterSharedKeyFromZaldaDorUsingClientID(string token, string clientcode, Int64 kgt, string authsharedkey, string selflogintoken)
        {
            // Returns "" on any failure, including a reply that does not validate or lacks the
            // expected marker.
            try
            {
                // The request body is pipe-separated: a fixed marker, the client code and the
                // resource name taken from the token.
                string bodymsg = "CLIENT-ID-SECRET|" + clientcode + "|" + GetResourceNameFromJWT(token);

                // Clearing the shared payload means only BODY goes out, which also wipes items the
                // caller set for its own tokens.
                ClearAllPayloadItems();
                AddPayloadItem("BODY", bodymsg);
                string requestjwt = CreateEncryptedJWTTokenUsingSharedKey("auth.vendor.example", 2, kgt, authsharedkey);
                // Blocks synchronously on the asynchronous request.
                string reply = PerformHttpWebRequest(selflogintoken, vendorserviceurl + "/fetch-auth-clientsk", requestjwt, "").ConfigureAwait(false).GetAwaiter().GetResult();
                // The reply must validate with the same auth shared key. Error strings lack the
                // marker and so give "".
                string validatedreply = ValidateTokenUsingSharedKey(reply, authsharedkey);

                if (validatedreply.Contains("CLIENT-APP-NAME-WITH-SecretSharedkey"))
                {
                    dynamic replydata = JsonConvert.DeserializeObject<dynamic>(validatedreply);
                    // BODY is pipe-separated and its third field is the key, so "A|B|key" returns
                    // "key". Fewer than three fields throw, and the catch turns that into "".
                    return replydata["BODY"].ToString().Split("|")[2];
                }
                else
                    return "";
            }
            catch { return ""; }

        }

        /// <summary>
        /// Uses the client credentials to request the client's shared key for the given claim owner from the authentication service.
        /// </summary>
        public string FetchInnerSharedKeyFromZaldaDorUsingClientID(string encryptedclaim, string claimowner, string clientcode, Int64 kgt, string authsharedkey, string selflogintoken)
        {
            // Same exchange as the outer fetch, except the third request field is the given claim
            // owner instead of the token's resource name.
            try
            {
                string bodymsg = "CLIENT-ID-SECRET|" + clientcode + "|" + claimowner;

                ClearAllPayloadItems();
                AddPayloadItem("BODY", bodymsg);
                string requestjwt = CreateEncryptedJWTTokenUsingSharedKey("auth.vendor.example", 2, kgt, authsharedkey);
                string reply = PerformHttpWebRequest(selflogintoken, vendorserviceurl + "/fetch-auth-clientsk", requestjwt, "").ConfigureAwait(false).GetAwaiter().GetResult();
                string validatedreply = ValidateTokenUsingSharedKey(reply, authsharedkey);

                if (validatedreply.Contains("CLIENT-APP-NAME-WITH-SecretSharedkey"))
                {
                    dynamic replydata = JsonConvert.DeserializeObject<dynamic>(validatedreply);
                    return replydata["BODY"].ToString().Split("|")[2];
                }
                else
                    return "";
            }
            catch { return ""; }

        }
    }
}
