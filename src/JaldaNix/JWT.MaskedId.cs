/*
 * Asks the token server for an encrypted user id for the session user and returns the reply body
 * or an error text. The session payload gives the token server, shared key, uak and email. A claim
 * with the email is encrypted and sent in an encrypted JWT along with the protection hash and
 * client scope, and the request is tried at most twice. Unlike the access-token request, the
 * session is read through ValidateTokenInternal, and the claim carries no refresh token.
 */
using ZaldaDorASKClientLibrary.ZaldaDor;
using Jose;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Hardware.Info;
using SQLite;
using static Spectre.Console.AnsiConsole;
using Spectre.Console;
 
namespace JaldaNix
{
 public partial class JWT
    {
        private string FetchDynamicUSERIDFromAuthzServer()
        {
              // This line runs outside the try, so exceptions here are not turned into the session
              // error text.
              string sessionpayload = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
            dynamic payload = null;
            bool haserror = false;
            string logintoken = "";
            string tokenserver = "";
            string sharedkey = "";
            string uak = "";

            try
            {
                payload = JsonConvert.DeserializeObject(sessionpayload);
                logintoken = GetLoginTokenFromJWT(sessiontoken);
                tokenserver = payload["tokenserver"];
                sharedkey = payload["tokenserversharedkey"];
                uak = payload["uak"];
            }
            catch
            {
                payload = null;
                haserror = true;
            }

         

            if (haserror != true)
            {
                string claim = "Authenticated User Claim|" + payload["useremail"];

                var encryptedclaim = HEClient.EncryptMessageUsingUAK(tokenserver, claim, uak, sharedkey);

                if (encryptedclaim != "")
                {
                    // The shared payload items are cleared so nothing from a prior request is
                    // signed into this one.
                    ClearAllPayloadItems();
                    AddPayloadItem("ClientID", clientid);
                    AddPayloadItem("User", payload["useremail"]);
                    AddPayloadItem("EncryptedClaim", encryptedclaim);
                    AddPayloadItem("Request", "fetch-masked-id");
                    AddPayloadItem("ProtectionHash", protectionhash);
                    // FetchClientScope returns its cached value, re-reads the session, or gives
                    // DEFAULT when the read fails.
                    AddPayloadItem("ClientScope", FetchClientScope());

                    string requestjwt = CreateEncryptedJWTTokenUsingSharedKeyWithClientId(tokenserver, 2, GetKGTFromJWT(sessiontoken), sharedkey, clientid, Get512Hash(logintoken));

                    string reply = "";
                    // An empty reply pauses 3 seconds and retries once; a second empty reply
                    // passes an empty string to the parse below.
                    for(var retrycount= 0; reply =="" && retrycount < 2; retrycount++)
                    {
                        reply = PerformHttpWebRequest("", tokenserverurl + "/api/fetch-encrypted-userid", requestjwt, "").ConfigureAwait(false).GetAwaiter().GetResult();
                        if(reply == "")
                        {
                            Thread.Sleep(3000);
                        }
                    }

                    try
                    {
                        // If the reply fails to validate with the shared key or lacks BODY, the
                        // raw reply is returned instead, possibly an empty string.
                        payload = JsonConvert.DeserializeObject(ValidateTokenUsingSharedKey(reply, sharedkey));
                        return payload["BODY"].ToString();
                    }
                    catch
                    {
                        return reply;
                    }
                }
                else
                {
                    return "Error!! Problem during Encryption, Contact Support";
                }
            }

            else
            { 
                return "Error!! There is a problem with your ZaldaDor Session, Create a new ZaldaDor Session or Contact Support";
            }
        }


    }
}
