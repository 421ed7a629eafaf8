/*
 * Requests an access token for a destination from the token server on behalf of the session user.
 * The session payload supplies the token server name, its shared key, the uak value and the user
 * email. A claim joining the email and the refresh token is encrypted with those values. It is
 * then sent with the client id, request kind and destination in an encrypted JWT built from the
 * shared payload items. The call returns the reply's BODY, the raw reply if that cannot be read,
 * or a fixed error text when an earlier step fails.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using ZaldaDorASKClientLibrary.ZaldaDor;
using System.Security.Cryptography.X509Certificates;
using Jose;
using Spectre.Console;
using System.Threading;

namespace JaldaNix
{
    public partial class JWT
    {
        #region v11 Code
        public string FetchAccessTokenFromAuthzServer(string destination, string refreshtoken)
        {
            // This line sits outside the try, so any exception from these calls propagates to the
            // caller rather than producing the session error text.
            string sessionpayload = ValidateTokenUsingSharedKey(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
            bool error = false;
            dynamic obj = null;
            string loginToken = "";
            string tokenserver = "";
            string tokenserversharedkey = "";
            string uak = "";
            try
            {
                obj = JsonConvert.DeserializeObject<dynamic>(sessionpayload);
                loginToken = GetLoginTokenFromJWT(sessiontoken);
                tokenserver = obj["tokenserver"];
                tokenserversharedkey = obj["tokenserversharedkey"];
                uak = obj["uak"];

            }
            catch
            {
                // A payload that cannot be parsed, or that lacks a field, lands here. The error
                // flag then skips the server call and returns the session message.
                obj = null;
                error = true;
            }
            if (!error)
            {
                string claim = "Authenticated User Claim|" + obj["useremail"] + "|" + refreshtoken;
                var encryptedmessage = HEClient.EncryptMessageUsingUAK(tokenserver, claim, uak, tokenserversharedkey);
                if (encryptedmessage != "")
                {
                    // Payload items are shared instance state. They are cleared first so items
                    // left from an earlier request are not signed into this JWT.
                    ClearAllPayloadItems();
                    AddPayloadItem("ClientID", clientid);
                    AddPayloadItem("User", obj["useremail"]);
                    AddPayloadItem("EncryptedClaim", encryptedmessage);
                    AddPayloadItem("Request", "fetch-access-token");
                    AddPayloadItem("Destination", destination);
                    // The login token is sent only as its Get512Hash digest.
                    var requestjwt = CreateEncryptedJWTTokenUsingSharedKeyWithClientId(tokenserver, 2, GetKGTFromJWT(sessiontoken),
                        tokenserversharedkey, clientid, Get512Hash(loginToken));
                    string reply = "";
                    // There are at most two attempts. An empty reply pauses 3 seconds and retries
                    // once, and a second empty reply passes an empty string to the parse below.
                    for (int i = 0; ((reply == "") && (i < 2)); i++)
                    {
                        reply = PerformHttpWebRequest("", tokenserverurl + "/api/fetch-access-token", requestjwt, "").ConfigureAwait(false).GetAwaiter().GetResult();
                        if (reply == "")
                            Thread.Sleep(3000);
                    }
                    try
                    {
                        // The reply must validate with the same shared key and contain BODY.
                        // Otherwise the catch returns the raw reply, which may be empty or an
                        // error text.
                        obj = JsonConvert.DeserializeObject<dynamic>(ValidateTokenUsingSharedKey(reply, tokenserversharedkey));
                        return obj["BODY"].ToString();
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
            return "Error!! There is a problem with your Zentrix Session, Create a new Zentrix Session or Contact Support";
        }
        #endregion v11 Code
    }
}
