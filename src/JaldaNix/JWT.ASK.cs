/*
 * Fetches an asymmetric shared key for a destination from the token server on behalf of the
 * current session. The session token is validated to read the token server name, its shared key
 * and the uak, and a user claim encrypted with these is packed into an encrypted JWT request. The
 * validated reply body is a pipe-separated record: a PKCE pair from it is stored in pkcelist, and
 * the key is returned only when the reply's session version matches this session. Failures come
 * back as strings starting with "Error!!" rather than as exceptions.
 */
using System;
using System.Security.Cryptography;
using ZaldaDorASKClientLibrary;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;

namespace JaldaNix
{
    public partial class JWT
    {
        public async Task<string> RetrieveASKFromTokenAuthzServer2(string destination)
        {
            string tokenserver = "", logintoken = "", tokenserversharedkey = "", uak = "";
            bool isexceptionraised = false;

            dynamic map = null;
            // This call sits outside the try, so unlike the parsing below, a failure here is not
            // turned into the session error string.
            string validatedtokendata = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));

            try {
                map = JsonConvert.DeserializeObject(validatedtokendata);
                logintoken = GetLoginTokenFromJWT(sessiontoken);

                tokenserver = map["tokenserver"];
                tokenserversharedkey = map["tokenserversharedkey"];
                uak = map["uak"];
            }
            catch
            {
                // The flag sends control straight to the session error at the end.
                map = null; isexceptionraised = true;
            }

            if(isexceptionraised == false)
            {
                String plaintext = "Authenticated User Claim|" + map["useremail"] + "|" + logintoken;
                string encryptedclaim = HEClient.EncryptMessageUsingUAK(tokenserver, plaintext, uak, tokenserversharedkey);
                // An empty result is treated as an encryption failure.
                if (encryptedclaim != "")
                {
                    // Clearing first keeps items from any earlier request out of this payload.
                    ClearAllPayloadItems();
                    AddPayloadItem("ClientID", clientid);
                    AddPayloadItem("User", map["useremail"]);
                    AddPayloadItem("EncryptedClaim", encryptedclaim);
                    AddPayloadItem("Request", "fetch-asymmetric-shared-key");
                    AddPayloadItem("Destination", destination);
                    AddPayloadItem("ProtectionHash", protectionhash);
                    AddPayloadItem("ClientScope", FetchClientScope());
                    string fetchaskrequest = CreateEncryptedJWTTokenUsingSharedKeyWithClientId(tokenserver, 2, GetKGTFromJWT(sessiontoken), tokenserversharedkey, clientid, Get512Hash(logintoken));

                    string reply = "";
                    // At most two attempts are made, stopping at the first non-empty reply;
                    // Thread.Sleep blocks the calling thread for three seconds after each empty
                    // reply.
                    for (int retry = 0; reply == "" && retry < 2; retry++)
                    {
                        reply = await PerformHttpWebRequest("", tokenserverurl + "/api/fetch-asymmetric-shared-key", fetchaskrequest, "").ConfigureAwait(false);
                        if (reply == "")
                            System.Threading.Thread.Sleep(3000);
                    }

                    try
                    {
                        string validatedreply = ValidateTokenUsingSharedKey(reply, tokenserversharedkey);
                        string CodeVerifier = "";
                        string CodeChallenge = "";
                        map = JsonConvert.DeserializeObject(validatedreply);
                        // BODY fields by index: 2 is the code challenge, 3 the key, 4 the
                        // destination session version, 5 the code verifier. With fewer than five
                        // fields the indexing throws and the outer catch answers.
                        string destinationsessionversion = map["BODY"].ToString().Split('|')[4];

                        // A body with exactly five fields, such as "a|b|c|d|e", lacks index 5, so
                        // only the PKCE pair is blanked and the key can still be returned.
                        try
                        {
                            CodeChallenge = map["BODY"].ToString().Split('|')[2].Trim();
                            CodeVerifier = map["BODY"].ToString().Split('|')[5].Trim();
                        }
                        catch
                        {
                            CodeVerifier = "";
                            CodeChallenge = "";
                        }

                        try
                        {
                            if (!string.IsNullOrEmpty(CodeVerifier) && !string.IsNullOrEmpty(CodeChallenge))
                            {
                                // The hash of the challenge is stored under the verifier; for a
                                // verifier already present, the first entry is kept.
                                if (!pkcelist.ContainsKey(CodeVerifier))
                                    pkcelist.Add(CodeVerifier, Get512Hash(CodeChallenge));
                            }
                        }
                        catch { }

                        // The expected version is the KGT plus 43200, compared as text: a KGT of
                        // 1000 must match "44200".
                        if (destinationsessionversion == (GetKGTFromJWT(sessiontoken) + 43200L).ToString())
                        {
                            return map["BODY"].ToString().Split('|')[3];
                        }
                        return "Error!! The destination is probably using a newer version of this Session. You can communicate with the destination only if you upgrade your session.";
                    }
                    catch
                    {
                        // A server-supplied error reply is passed through unchanged so the caller
                        // sees the original cause.
                        if (reply.StartsWith("Error!!", StringComparison.Ordinal))
                            return reply;
                        return "Error!! The response from the Token Server could not be validated, Contact Support";
                    }
                }
                else
                {
                    return "Error!! Problem during Encryption, Contact Support";
                }
            }
            return "Error!! There is a problem with your ZaldaDor Session, Create a new ZaldaDor Session or Contact Support";
        }
    }
}
