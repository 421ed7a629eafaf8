/*
 * Builds encrypted JSON Web Tokens from the shared claim collection _payload, and fetches an
 * encrypted resource ID from a token server. Each Create method clears the reserved claims and
 * stamps fresh ones, plus a hash of a newly fetched random password, into _payload. It then
 * serializes and encrypts the whole collection with a shared key and signs the result with HS256,
 * using that password as the HMAC key. The password itself travels in the kid header, encrypted
 * with the same shared key, where the validators recover it. Custom claims added through
 * AddPayloadItem stay in _payload across calls until ClearAllPayloadItems runs.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using System.Threading.Tasks;
using ZaldaDorASKClientLibrary;
using ZaldaDorASKClientLibrary.ZaldaDor;
using Jose;



namespace JaldaNix
{
    public partial class JWT
    {
        /// <summary>
        /// Returns "clientlogincode|codeverifier|codechallenge" on success and an empty string on
        /// any failure; the caller gets back the same verifier and challenge that went into the
        /// request, so it can use them in a later exchange.
        /// </summary>
        public string BuildAndFetchEncryptedResourceIDFromToknServerForCPU(string clientid, string tokenserverurl)
        {
            try
            {
                // A new verifier and challenge pair is generated on every call; the challenge is
                // derived from the verifier, so the two must stay paired in the returned string.
                string codeverifier = GenerateCodeVerifier();
                string codechallenge = GenerateCodeChallenge(codeverifier);
                var request = BuildResourceEncryptedIDReqToToknServer(clientid, codeverifier, codechallenge, tokenserverurl);
                string clientlogincode = "";
                // Posts with an empty bearer token and an empty content type, and blocks the
                // calling thread until the awaited request finishes; PerformHttpWebRequest returns
                // an empty string on transport or non-success status errors.
                string reply = PerformHttpWebRequest("", tokenserverurl + "/api/fetch-encrypted-resourceid", request, "").ConfigureAwait(false).GetAwaiter().GetResult();
                // An empty validation result skips the parsing block and falls through to the
                // empty-string return.
                string validresponse = ValidateTokenDirect(reply);
                if (validresponse.Length > 0)
                {
                    dynamic respjson = null;
                    try
                    {

                        respjson = JsonConvert.DeserializeObject<dynamic>(validresponse);
                        // The code is the second '|'-separated field of BODY, trimmed; for BODY
                        // "x| abc " the result is "abc". A BODY without '|' throws on the index
                        // and the catch returns an empty string.
                        clientlogincode = respjson["BODY"].ToString().Split('|')[1].Trim();
                    }
                    catch
                    {
                        return "";
                    }
                    return clientlogincode + "|" + codeverifier + "|" + codechallenge;
                }


                return "";
            }
            catch
            {
                return "";
            }
        }




        #region Jose
        /// <summary>
        /// Same steps as CreateEncryptedJWTTokenUsingSharedKey, except that ClientID and
        /// UserIdentifier are also written as plain header values. The caller supplies both the
        /// shared key and its kgt value; this method fetches neither.
        /// </summary>
        public string CreateEncryptedJWTTokenUsingSharedKeyWithClientId(string Audience, int ExpiryInMinutes, long kgt, string sharedkey, string clientid, string useridentifier)
        {
            try
            {
                // _payload outlives each call, so the reserved claims from the previous token are
                // dropped first; otherwise the Add calls below would meet keys already present.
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

            // issuedat is a class field counted in whole minutes since 1970-01-01 UTC, so exp is
            // issuedat plus ExpiryInMinutes; for issuedat 28000000 and a 30-minute expiry, exp is
            // 28000030.
            issuedat = (long)Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalMinutes);
            

                // The braces of this if enclose everything through "return token"; when sharedkey
                // is empty or kgt is zero, nothing is added to _payload and the method returns the
                // error string at its end.
                if (sharedkey != "" && kgt != 0)
                {
                    _payload.Add("iss", Issuer);
                    _payload.Add("aud", Audience);
                    _payload.Add("iat", issuedat);
                    // nbf is counted in seconds since the epoch, while iat and exp use minutes.
                    _payload.Add("nbf", (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                    _payload.Add("exp", issuedat + ExpiryInMinutes);

                    // The random password is the HMAC signing key; only its hash goes into the
                    // encrypted claims, and the validators' alternate mode compares that hash with
                    // one recomputed from the decrypted kid.
                    string randompassword = FetchRandomPassword();
                    _payload.Add("signingkeyhash", Get512EncodedHash(randompassword.Trim()));


                // Every entry in _payload is serialized, including custom items added earlier, so
                // the token body carries only the single "encrypted" ciphertext claim.
                string msg = Newtonsoft.Json.JsonConvert.SerializeObject(_payload);
                // The payload encryption sits outside any try block, so an exception from it
                // propagates to the caller instead of becoming the error string.
                Dictionary<string, Object> payload = new Dictionary<string, object>
                    {
                          {"encrypted",  HEClient.EncryptMessageUsingSharedKey(Audience, msg.Trim(),sharedkey)}
                    };

                var token = "";
                try
                {
                    // iat, exp and kgt are repeated as plain header values, because the claims
                    // themselves are readable only after decryption.
                    Dictionary<string, Object> headers = new Dictionary<string, Object>
                    {
                        {"kid", HEClient.EncryptMessageUsingSharedKey(Audience, randompassword,sharedkey)}, //Indicates that we are using Random Password as the HMAC Signing key
                        {"issuer",Issuer},
                        {"typ","JOSE"},
                        {"channelSecurityContext","ZaldaDorEncryption"},
                        {"iat", issuedat },
                        {"exp", issuedat + ExpiryInMinutes },
                        {"kgt", kgt},
                        {"ClientID",clientid},
                        {"UserIdentifier",useridentifier},
                        {"unsecured",false}
                    };
                    // The UTF-8 bytes of the untrimmed random password form the HS256 key; the
                    // validators decode with the bytes of the decrypted kid, so the two must match
                    // exactly.
                    token = Jose.JWT.Encode(payload, System.Text.UTF8Encoding.UTF8.GetBytes(randompassword), Jose.JwsAlgorithm.HS256, headers);

                }
                catch
                {
                    // Any failure while encrypting the kid or encoding the token is reported as
                    // this string, not as an exception.
                    token = "Error: Unable to Generate JSON Web Token. Try again...";

                }


                return token;

        }
                    // Reached only when sharedkey is empty or kgt is zero.
                    return "Error: Unable to Generate JSON Web Token. Try again...";
        }
        /// <summary>
        /// Signs with the caller's shared key and kgt value and adds no client headers; otherwise
        /// the steps match the other Create methods.
        /// </summary>
        public string CreateEncryptedJWTTokenUsingSharedKey(string Audience, int ExpiryInMinutes, long kgt, string sharedkey)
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

            issuedat = (long)Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalMinutes);
            


                if (sharedkey != "" && kgt != 0)
                {
                    _payload.Add("iss", Issuer);
                    _payload.Add("aud", Audience);
                    _payload.Add("iat", issuedat);
                    _payload.Add("nbf", (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                    _payload.Add("exp", issuedat + ExpiryInMinutes);

                    string randompassword = FetchRandomPassword();
                    _payload.Add("signingkeyhash", Get512EncodedHash(randompassword.Trim()));


                string msg = Newtonsoft.Json.JsonConvert.SerializeObject(_payload);
                Dictionary<string, Object> payload = new Dictionary<string, object>
                    {
                          {"encrypted",  HEClient.EncryptMessageUsingSharedKey(Audience, msg.Trim(),sharedkey)}
                    };

                var token = "";
                try
                {
                    Dictionary<string, Object> headers = new Dictionary<string, Object>
                    {
                        {"kid", HEClient.EncryptMessageUsingSharedKey(Audience, randompassword,sharedkey)}, //Indicates that we are using Random Password as the HMAC Signing key
                        {"issuer",Issuer},
                        {"typ","JOSE"},
                        {"channelSecurityContext","ZaldaDorEncryption"},
                        {"iat", issuedat },
                        {"exp", issuedat + ExpiryInMinutes },
                        {"kgt", kgt},
                        {"unsecured",false}
                    };
                    token = Jose.JWT.Encode(payload, System.Text.UTF8Encoding.UTF8.GetBytes(randompassword), Jose.JwsAlgorithm.HS256, headers);

                }
                catch
                {
                    token = "Error: Unable to Generate JSON Web Token. Try again...";

                }


                return token;

        }
                    return "Error: Unable to Generate JSON Web Token. Try again...";

        }
        /// <summary>
        /// Encrypts the claims with EncryptMessageUsingSharedKeyV2 but still encrypts the kid with
        /// the V1 method, and marks the token with an "isv2" header so that
        /// ValidateTokenUsingSharedKey chooses the matching decryption for each part.
        /// </summary>
        public string CreateEncryptedJWTTokenUsingSharedKeyV2(string Audience, int ExpiryInMinutes, long kgt, string sharedkey)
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

            issuedat = (long)Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalMinutes);
            


                if (sharedkey != "" && kgt != 0)
                {
                    _payload.Add("iss", Issuer);
                    _payload.Add("aud", Audience);
                    _payload.Add("iat", issuedat);
                    _payload.Add("nbf", (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                    _payload.Add("exp", issuedat + ExpiryInMinutes);

                    string randompassword = FetchRandomPassword();
                    _payload.Add("signingkeyhash", Get512EncodedHash(randompassword.Trim()));


                string msg = Newtonsoft.Json.JsonConvert.SerializeObject(_payload);
                // Only this call differs from CreateEncryptedJWTTokenUsingSharedKey; changing the
                // kid encryption below would break validation, which always decrypts the kid with
                // the V1 method.
                Dictionary<string, Object> payload = new Dictionary<string, object>
                    {
                          {"encrypted",  HEClient.EncryptMessageUsingSharedKeyV2(Audience, msg.Trim(),sharedkey)}
                    };

                var token = "";
                try
                {
                    Dictionary<string, Object> headers = new Dictionary<string, Object>
                    {
                        {"kid", HEClient.EncryptMessageUsingSharedKey(Audience, randompassword,sharedkey)}, //Indicates that we are using Random Password as the HMAC Signing key
                        {"issuer",Issuer},
                        {"typ","JOSE"},
                        {"channelSecurityContext","ZaldaDorEncryption"},
                        {"iat", issuedat },
                        {"exp", issuedat + ExpiryInMinutes },
                        {"kgt", kgt},
                        {"unsecured",false},
                        {"isv2",true}
                    };
                    token = Jose.JWT.Encode(payload, System.Text.UTF8Encoding.UTF8.GetBytes(randompassword), Jose.JwsAlgorithm.HS256, headers);

                }
                catch
                {
                    token = "Error: Unable to Generate JSON Web Token. Try again...";

                }


                return token;

        }
                    return "Error: Unable to Generate JSON Web Token. Try again...";

        }


        /// <summary>
        /// Derives its own shared key from Audience and the current minute instead of taking one
        /// from the caller.
        /// </summary>
        public string CreateEncryptedJWTToken(string Audience, int ExpiryInMinutes)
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

            issuedat = (long)Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalMinutes);
            // kgt equals issuedat, so the header's kgt records the minute value that was passed to
            // FetchSharedKey; an empty key makes the method return the error string.
            string sharedkey = FetchSharedKey(Audience, issuedat);
            long kgt = issuedat;


                if (sharedkey != "" && kgt != 0)
                {
                    _payload.Add("iss", Issuer);
                    _payload.Add("aud", Audience);
                    _payload.Add("iat", issuedat);
                    _payload.Add("nbf", (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                    _payload.Add("exp", issuedat + ExpiryInMinutes);

                    string randompassword = FetchRandomPassword();
                    _payload.Add("signingkeyhash", Get512EncodedHash(randompassword.Trim()));


                string msg = Newtonsoft.Json.JsonConvert.SerializeObject(_payload);
                Dictionary<string, Object> payload = new Dictionary<string, object>
                    {
                          {"encrypted",  HEClient.EncryptMessageUsingSharedKey(Audience, msg.Trim(),sharedkey)}
                    };

                var token = "";
                try
                {
                    Dictionary<string, Object> headers = new Dictionary<string, Object>
                    {
                        {"kid", HEClient.EncryptMessageUsingSharedKey(Audience, randompassword,sharedkey)}, //Indicates that we are using Random Password as the HMAC Signing key
                        {"issuer",Issuer},
                        {"typ","JOSE"},
                        {"channelSecurityContext","ZaldaDorEncryption"},
                        {"iat", issuedat },
                        {"exp", issuedat + ExpiryInMinutes },
                        {"kgt", kgt},
                        {"unsecured",false}
                    };
                    token = Jose.JWT.Encode(payload, System.Text.UTF8Encoding.UTF8.GetBytes(randompassword), Jose.JwsAlgorithm.HS256, headers);

                }
                catch 
                {
                    token = "Error: Unable to Generate JSON Web Token. Try again...";

                }


                return token;

        }

                    return "Error: Unable to Generate JSON Web Token. Try again...";
        }

        /// <summary>
        /// Runs the same steps as CreateEncryptedJWTToken: a key derived from Audience and the
        /// current minute, with kgt set to that minute.
        /// </summary>
        public string CreateEncryptedJWTTokenDirect(string Audience, int ExpiryInMinutes)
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

            issuedat = (long)Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalMinutes);
            string sharedkey = FetchSharedKey(Audience, issuedat);
            long kgt = issuedat;


                if (sharedkey != "" && kgt != 0)
                {
                    _payload.Add("iss", Issuer);
                    _payload.Add("aud", Audience);
                    _payload.Add("iat", issuedat);
                    _payload.Add("nbf", (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                    _payload.Add("exp", issuedat + ExpiryInMinutes);

                    string randompassword = FetchRandomPassword();
                    _payload.Add("signingkeyhash", Get512EncodedHash(randompassword.Trim()));


                string msg = Newtonsoft.Json.JsonConvert.SerializeObject(_payload);
                Dictionary<string, Object> payload = new Dictionary<string, object>
                    {
                          {"encrypted",  HEClient.EncryptMessageUsingSharedKey(Audience, msg.Trim(),sharedkey)}
                    };

                var token = "";
                try
                {
                    Dictionary<string, Object> headers = new Dictionary<string, Object>
                    {
                        {"kid", HEClient.EncryptMessageUsingSharedKey(Audience, randompassword,sharedkey)}, //Indicates that we are using Random Password as the HMAC Signing key
                        {"issuer",Issuer},
                        {"typ","JOSE"},
                        {"channelSecurityContext","ZaldaDorEncryption"},
                        {"iat", issuedat },
                        {"exp", issuedat + ExpiryInMinutes },
                        {"kgt", kgt},
                        {"unsecured",false}
                    };
                    token = Jose.JWT.Encode(payload, System.Text.UTF8Encoding.UTF8.GetBytes(randompassword), Jose.JwsAlgorithm.HS256, headers);

                }
                catch
                {
                    token = "Error: Unable to Generate JSON Web Token. Try again...";

                }


                return token;

        }

                    return "Error: Unable to Generate JSON Web Token. Try again...";
        }
        #endregion


        /// <summary>
        /// Returns false instead of propagating any exception from the add; items added here are
        /// serialized into every later token until cleared.
        /// </summary>
        public bool AddPayloadItem(string payloadstring, Object payloadobject)
        {
            try
            {
                _payload.Add(payloadstring, payloadobject); return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes custom items as well as any reserved claims left over from the last token build.
        /// </summary>
        public bool ClearAllPayloadItems()
        {
            try
            {
                _payload.Clear(); return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Reserved claims stay in _payload after a Create call until the next one removes them, so
        /// this shows the claims of the most recent token together with the custom items.
        /// </summary>
        public string ViewPayloadString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(_payload);
        }
    }
}
