/*
 * Each public method here builds a pipe-delimited request body, stores it as the only BODY payload
 * item, and wraps it in an encrypted JWT keyed by kgt and authsharedkey. The JWT goes either to a
 * zaldadorserviceurl endpoint through PerformHttpWebRequest or to
 * HEClient.GetSharedKeyForClientApp. Most methods then validate the reply with the same shared
 * key, check it for marker strings and return its BODY claim. The payload is shared instance
 * state, so each method clears it before adding its own item. Every failure, whether an exception
 * or a missing marker, comes back as an empty string rather than an error.
 */
using Newtonsoft.Json;
using System;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using ZaldaDorASKClientLibrary;
using DeviceId;

namespace JaldaNix
{
    public partial class JWT
    {
        /// <summary>
        /// Posts a CHECK-SCOPE-APPROVAL request with selflogintoken as the login token. It returns
        /// the reply's BODY only when both the approval marker and the auth host string appear in
        /// the validated reply.
        /// </summary>
        public string ISScopeApproved(string hash, string clientid, string clientcode, long kgt, string authsharedkey, string selflogintoken)
        {
            try
            {
                string bodymsg = "CHECK-SCOPE-APPROVAL|" + clientid + "|" + hash + "|" + clientcode;
                // Clearing first means the JWT built next carries only this BODY and no items left
                // over from an earlier call on the same instance.
                ClearAllPayloadItems();
                AddPayloadItem("BODY", bodymsg);
                String requestjwt = CreateEncryptedJWTTokenUsingSharedKey("auth.zaldador.example", 2, kgt, authsharedkey);
                // The async request is blocked on synchronously, so this method ties up the
                // calling thread until the service answers.
                String response = PerformHttpWebRequest(selflogintoken, zaldadorserviceurl + "/check-client-scopes", requestjwt, "").ConfigureAwait(false).GetAwaiter().GetResult();
                string output = ValidateTokenUsingSharedKey(response, authsharedkey);
                // Both checks are substring searches over the whole validated JSON text, so the
                // markers may sit in any claim, not only BODY.
                if (output.Contains("CLIENT-SCOPE-APPROVED-BY") && output.Contains("auth.zaldador.example"))
                {
                    var values = JsonConvert.DeserializeObject<dynamic>(output);
                    // If the BODY claim is absent, calling ToString on the null value throws, and
                    // the catch still turns that into an empty string.
                    return values["BODY"].ToString();
                }
                else
                {
                    return "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Unlike its siblings, this method returns the HEClient reply as is, without validating it
        /// or checking for a marker. Any decoding of the reply is left to the caller.
        /// </summary>
        public string FetchResourceTokenFromZaldaDorUsingClientID(string resourcelogintoken, string clientcode, long kgt, string authsharedkey, string req2zaldador)
        {
            try
            {
                // The trailing '|' leaves an empty last field after req2zaldador.
                string bodymsg = "RESOURCE-LOGIN-TOKEN-REQ|" + clientcode + "|" + resourcelogintoken + "|" + req2zaldador + "|";
                ClearAllPayloadItems();
                AddPayloadItem("BODY", bodymsg);
                String requestjwt = CreateEncryptedJWTTokenUsingSharedKey("auth.zaldador.example", 2, kgt, authsharedkey);
                String response = HEClient.GetSharedKeyForClientApp(requestjwt).ConfigureAwait(false).GetAwaiter().GetResult();
                return response;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Sends the request through HEClient and returns BODY only when the reply carries both the
        /// CLIENT-APP-NAME-WITH-SecretSharedkey marker and the auth host string. The selflogintoken
        /// parameter is never used here.
        /// </summary>
        public string FetchClientAppSharedKeyFromZaldaDorUsingClientID(string source, string destination, string resourcelogintoken, string clientcode, long kgt, string authsharedkey, string selflogintoken)
        {
            try
            {
                string bodymsg = "CLIENT-ID-SECRET|" + clientcode + "|" + resourcelogintoken + "|" + source + "|" + destination;
                ClearAllPayloadItems();
                AddPayloadItem("BODY", bodymsg);
                String requestjwt = CreateEncryptedJWTTokenUsingSharedKey("auth.zaldador.example", 2, kgt, authsharedkey);
                string response = HEClient.GetSharedKeyForClientApp(requestjwt).ConfigureAwait(false).GetAwaiter().GetResult();
                string output = ValidateTokenUsingSharedKey(response, authsharedkey);
                if (output.Contains("CLIENT-APP-NAME-WITH-SecretSharedkey") && output.Contains("auth.zaldador.example"))
                {
                    var values = JsonConvert.DeserializeObject<dynamic>(output);
                    return values["BODY"].ToString();
                }
                else
                {
                    return "";
                }
            }
            catch
            {
                return "";
            }
        }


        /// <summary>
        /// Posts to the /get-externalid endpoint and checks only the
        /// EXTERNAL-TS-ASK-WITH-SecretSharedkey marker, with no auth host check.
        /// </summary>
        public string FetchExternalTSASKFromHE(string source, string destinationts, string identitytoken, string destinationclientcode, long kgt, string authsharedkey, string selflogintoken)
        {
            try
            {
                string bodymsg = "EXTERNAL-TS-ASK|" + destinationclientcode + "|" + identitytoken + "|" + source + "|" + destinationts;
                ClearAllPayloadItems();
                AddPayloadItem("BODY", bodymsg);
                String requestjwt = CreateEncryptedJWTTokenUsingSharedKey("auth.zaldador.example", 2, kgt, authsharedkey);
                String response = PerformHttpWebRequest(selflogintoken, zaldadorserviceurl + "/get-externalid", requestjwt, "").ConfigureAwait(false).GetAwaiter().GetResult();
                string output = ValidateTokenUsingSharedKey(response, authsharedkey);
                if (output.Contains("EXTERNAL-TS-ASK-WITH-SecretSharedkey"))
                {
                    var values = JsonConvert.DeserializeObject<dynamic>(output);
                    // Returns the second pipe field of BODY; for example, "A|xyz|B" gives "xyz". A
                    // BODY with no pipe makes index 1 throw, which ends in an empty string.
                    return values["BODY"].ToString().Split("|")[1];
                }
                else
                {
                    return "";
                }
            }
            catch
            {
                return "";
            }
        }

        public string FetchResourceClientLoginTokenFromToknServer(string resourcelogintoken, string resourceencryptedrequest, string clientcode, long kgt, string authsharedkey)
        {
            try
            {
                // Only the text before the first dot of resourcelogintoken is sent; for example,
                // "aaa.bbb.ccc" sends "aaa".
                string bodymsg = "RESOURCE-LOGIN-TOKEN-REQ|" + clientcode + "|" + resourcelogintoken.Split(".")[0] + "|" + resourceencryptedrequest + "|";
                ClearAllPayloadItems();
                AddPayloadItem("BODY", bodymsg);
                String requestjwt = CreateEncryptedJWTTokenUsingSharedKey("auth.zaldador.example", 2, kgt, authsharedkey);
                string response = HEClient.GetSharedKeyForClientApp(requestjwt).ConfigureAwait(false).GetAwaiter().GetResult();

                string output = ValidateTokenUsingSharedKey(response, authsharedkey);
                if (output.Contains("RESOURCE-LOGIN-TOKEN") && output.Contains("auth.zaldador.example"))
                {
                    var values = JsonConvert.DeserializeObject<dynamic>(output);
                    return values["BODY"].ToString();
                }
                else
                {
                    return "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Builds the resource login request JWT without sending it, and reads the clientcode field
        /// rather than a parameter. It uses CreateEncryptedJWTTokenDirect, so no kgt or shared key
        /// is passed in.
        /// </summary>
        private string BuildResourceClientLoginTokenReqToZaldaDor(string zclientid, string ztoknserverurl, string zsecret)
        {
            try
            {
                // Runs only when clientcode is blank. The client id and token server url are
                // stored first so that InitiateZaldaDorSession can see them.
                if (clientcode.Trim() == "")
                {
                    clientid = zclientid;
                    tokenserverurl = ztoknserverurl;
                    InitiateZaldaDorSession();
                }

                string bodymsg = "RESOURCE-LOGIN-TOKEN-REQUEST|" + clientcode + "|" + zsecret + "|";
                // The local copies of the secret and the body are blanked once the payload holds
                // the body.
                zsecret = "";
                ClearAllPayloadItems();
                AddPayloadItem("BODY", bodymsg);
                bodymsg = "";
                return CreateEncryptedJWTTokenDirect("auth.zaldador.example", 2);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The clientcode and tokenserverurl parameters hide the fields of the same names, so the
        /// session state is not consulted. Trimmed text from an unauthenticated GET to
        /// /api/resourceinfo is passed as the first argument of CreateEncryptedJWTTokenDirect,
        /// where the other methods pass the fixed host string.
        /// </summary>
        private string BuildResourceEncryptedIDReqToToknServer(string clientcode, string codeverifier, string codechallenge, string tokenserverurl)
        {
            try
            {
                string bodymsg = "RESOURCE-MASKED-ID-REQ|" + clientcode + "|" + codeverifier + "|" + codechallenge + "|";
                ClearAllPayloadItems();
                AddPayloadItem("BODY", bodymsg);
                String response = PerformHttpGetRequest("", tokenserverurl + "/api/resourceinfo", "", "").ConfigureAwait(false).GetAwaiter().GetResult();
                // A reply made only of whitespace passes this length check and is trimmed to an
                // empty string before it is used.
                if (response.Length > 0)
                {
                    return CreateEncryptedJWTTokenDirect(response.Trim(), 2);
                }
                else
                    return "";
            }
            catch
            {
                return "";
            }
        }
    }
}
