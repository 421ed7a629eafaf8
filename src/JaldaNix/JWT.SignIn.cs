using System;
using DeviceId;
using Newtonsoft.Json;
using JaldaNix;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Reflection;
using System.Security;
using ZaldaDorASKClientLibrary.ZaldaDor;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using QRCoder;

namespace JaldaNix
{
 public partial class JWT
    {

        /// <summary>
        /// Initiates an external session login using a user-provided local or remote ASM (Authentication Service Microservice). This method will retrieve
        /// a session token and store it inside the client that can be later used for creating JWT using PKI.
        /// </summary>
        /// <param name="user">A valid user email id that is associated with this ASM</param>
        /// <param name="clientpassword">A valid TOTP, Access Token, OTP, QRCode response that can validate the user-name</param>
        /// <returns> Success String Value on successful authentication of user. Returns Error/Failure Message</returns>
        public async Task<String> InitiateZaldaDorSessionLogin2(string user, string clientpassword)
        {
            try
            {
                // An empty session token means nothing has been read yet, reported as -4.
                if (sessiontoken != "") {
                    string loginToken = GetLoginTokenFromJWT(sessiontoken);
                    string resourceId = GetUserResourceFromJWT(sessiontoken);
                    string ASMSharedKey = GetUserAuthSharedkeyFromJWT(sessiontoken);
                    // Claims read from the token may carry CRLF line breaks. They are stripped
                    // before the emptiness checks, so a value made only of line breaks counts as
                    // missing.
                    ASMSharedKey = ASMSharedKey.Replace("\r\n", "");
                    loginToken = loginToken.Replace("\r\n", "");
                    resourceId = resourceId.Replace("\r\n", "");
                    long KGT = GetKGTFromJWT(sessiontoken);
                    // All three claims must be present and KGT must be positive. Otherwise the
                    // token is treated as malformed and -3 is returned without touching the
                    // credentials.
                    if (loginToken != "" && resourceId != "" && ASMSharedKey != "" && KGT > 0)
                    {
                        // Both clients are given the credentials before the token is validated, so
                        // they remain set even when this method goes on to return -2.
                        SetZaldaDorCredentials(loginToken, resourceId, user.Trim(), clientpassword.Trim(), "");
                        SetZaldaDor2Credentials(loginToken, resourceId, user.Trim(), clientpassword.Trim());
                        // Success is detected only by the decoded payload starting with the "uak"
                        // claim. Any other result, including an error text, is reported as -2.
                        if (ValidateTokenInternal(sessiontoken, ASMSharedKey).StartsWith("{\"uak\":"))
                        {
                            //at this time the user has been authenticated
                            await GetACaptchaUsingTokenServer();
                            return "Ok";
                        }
                        else
                            return "-2";
                    }
                    else
                        return "-3";
                }
                else
                    return "-4";
            }
            catch (Exception ex)
            {
                // Any exception, including one from the claim readers or the captcha fetch,
                // collapses to -9, so callers see only the code.
                return "-9";
            }
        }

        /// <summary>
        /// <para>Tries to verify if the session token saved in memory is proper for this session.
        /// If session token is verified as correct, returns either 'Ok' if the captcha is solved yet or 'Solve Captcha' string reponse indicating
        /// it is correct and requires user to solve the captcha to use the session.
        /// If any issues, it returns one of the below as the response.</para>
        /// -2 : Error validating the token<br></br>
        /// -3 : The session token provided is invalid as login token or resource server or ASMSharedkey is missing<br></br>
        /// -4 : No token read<br></br>
        /// -9: Unknown error or exception occured while performing this function
        /// </summary>
        /// <returns>An ResponseCode</returns>
        public async Task<String> VerifySessionCredentials()
        {
            try
            {
                if (sessiontoken != "")
                {
                    string loginToken = GetLoginTokenFromJWT(sessiontoken);
                    string resourceId = GetUserResourceFromJWT(sessiontoken);
                    string ASMSharedKey = GetUserAuthSharedkeyFromJWT(sessiontoken);
                    ASMSharedKey = ASMSharedKey.Replace("\r\n", "");
                    loginToken = loginToken.Replace("\r\n", "");
                    resourceId = resourceId.Replace("\r\n", "");
                    long KGT = GetKGTFromJWT(sessiontoken);
                    if (loginToken != "" && resourceId != "" && ASMSharedKey != "" && KGT > 0)
                    {
                        // Here the token's login token and resource are applied to both clients
                        // directly, without a user or password. Issuer also follows the resource
                        // id.
                        this.HEClient.SetLoginToken(loginToken);
                        this.HEClient.SetResource(resourceId);
                        this.InternalHEClient.SetLoginToken(loginToken);
                        this.InternalHEClient.SetResource(resourceId);
                        Issuer = resourceId;
                        if (ValidateTokenInternal(sessiontoken, ASMSharedKey).StartsWith("{\"uak\":"))
                        {
                            //at this time the user has been authenticated
                            await GetACaptchaUsingTokenServer();
                            // selectedcaptcha is set by GetACaptchaUsingTokenServer. Empty means
                            // no captcha is pending for this session.
                            if (selectedcaptcha == "")
                            {
                                return "Ok";
                            }
                            else
                            {
                                return "Solve Captcha";
                            }
                        }
                        else
                            return "-2";
                    }
                    else
                        return "-3";
                }
                else
                    return "-4";
            }
            catch (Exception ex)
            {
                // Exceptions are reported as -9, matching the codes listed in the summary.
                return "-9";
            }
        }

        /// <summary>
        /// <para>Tries to verify if the session token saved in memory is proper and is proper for the given userid and password for this session.
        /// If session token is verified as correct, returns either 'Ok' if the captcha is solved yet or 'Solve Captcha' string reponse indicating
        /// it is correct and requires user to solve the captcha to use the session.
        /// If any issues, it returns one of the below as the response.</para>
        /// -2 : Error validating the token due to invalid usermail or token secret provided<br></br>
        /// -3 : The session token provided is invalid as login token or resource server or ASMSharedkey is missing<br></br>
        /// -4 : No token read<br></br>
        /// -9: Unknown error or exception occured while performing this function
        /// </summary>
        /// <param name="usermail">valid user id of the user that needs to have a valid session so that clients can be generated using it</param>
        /// <param name="tokensecret">valid token secrret that has permissions to initiate a session with this ASM</param>
        /// <returns>An ResponseCode</returns>
        public async Task<String> VerifySessionCredentials(string usermail, string tokensecret)
        {
            try
            {
                if (sessiontoken != "")
                {
                    string loginToken = GetLoginTokenFromJWT(sessiontoken);
                    string resourceId = GetUserResourceFromJWT(sessiontoken);
                    string ASMSharedKey = GetUserAuthSharedkeyFromJWT(sessiontoken);
                    ASMSharedKey = ASMSharedKey.Replace("\r\n", "");
                    loginToken = loginToken.Replace("\r\n", "");
                    resourceId = resourceId.Replace("\r\n", "");
                    long KGT = GetKGTFromJWT(sessiontoken);
                    if (loginToken != "" && resourceId != "" && ASMSharedKey != "" && KGT > 0)
                    {
                        // Unlike the parameterless overload, this one also binds the given user
                        // and secret (trimmed) to both clients before validating.
                        SetZaldaDorCredentials(loginToken, resourceId, usermail.Trim(), tokensecret.Trim(), "");
                        SetZaldaDor2Credentials(loginToken, resourceId, usermail.Trim(), tokensecret.Trim());
                        if (ValidateTokenInternal(sessiontoken, ASMSharedKey).StartsWith("{\"uak\":"))
                        {
                            //at this time the user has been authenticated
                            await GetACaptchaUsingTokenServer();
                            if (selectedcaptcha == "")
                            {
                                return "Ok";
                            }
                            else
                            {
                                return "Solve Captcha";
                            }
                        }
                        else
                            return "-2";
                    }
                    else
                        return "-3";
                }
                else
                    return "-4";
            }
            catch (Exception ex)
            {
                return "-9";
            }
        }

        public async Task<string> FetchJWTToken(string qrcoderesponse, string user, string clientpassword)
        {
            // Only the text before the first colon is sent. A response without a colon is sent
            // whole. For example, "123456:abc" sends "123456".
            string authresponse = qrcoderesponse.Split(':')[0];
            // An unset scope is sent as DEFAULT, so the request payload never has an empty scope
            // field.
            if (requestedscope== "")
                requestedscope = "DEFAULT";
            string clienttoken = "";
            Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string asmkey = await GetASMSharedKey();
            if (asmkey != "")
            {
                // Assembly.FullName has the form "Name, Version=a.b.c.d, Culture=...,
                // PublicKeyToken=...". Its second comma-separated part is the "Version=..." text,
                // and its hash is passed as the first argument.
                clienttoken = await PerformHttpWebRequest(Get512Hash(assembly.FullName.Split(',')[1].Trim()), vendorserviceurl + "/fetch-client-token", asmkgt + "|" + InternalHEClient2.EncryptMessageUsingSharedKey("www.vendor.example", "CLIENTTOKEN|" + authresponse + "|" + requestedscope + "|", asmkey), "").ConfigureAwait(false);
            }
            else
            {
                // When the first key lookup returns empty, the stored key is cleared and the
                // lookup repeated once. The request is sent with whatever this second lookup
                // returns, even if it is empty again.
                asmsharedkey = "";
                asmkey = await GetASMSharedKey();
                clienttoken = await PerformHttpWebRequest(Get512Hash(assembly.FullName.Split(',')[1].Trim()), vendorserviceurl + "/fetch-client-token", asmkgt + "|" + InternalHEClient2.EncryptMessageUsingSharedKey("www.vendor.example", "CLIENTTOKEN|" + authresponse + "|" + requestedscope + "|", asmkey), "").ConfigureAwait(false);
            }
            // An empty reply is read as the server being unreachable (-8).
            if (clienttoken != "")
            {
                string retloginToken = GetLoginTokenFromJWT(clienttoken);
                string retresourceId = GetUserResourceFromJWT(clienttoken);
                string retASMSharedKey = GetUserAuthSharedkeyFromJWT(clienttoken);
                long retKGT = GetKGTFromJWT(clienttoken);
                if (retloginToken != "" && retresourceId != "" && retASMSharedKey != "" && retKGT > 0)
                {
                    // Only the resource id has CRLF stripped here, and only after the emptiness
                    // check. The other claims are used as read.
                    retresourceId = retresourceId.Replace("\r\n", "");
                    SetZaldaDorCredentials(retloginToken, retresourceId, user.Trim(), clientpassword.Trim(), "");
                    SetZaldaDor2Credentials(retloginToken, retresourceId, user.Trim(), clientpassword.Trim());
                    // When the returned token does not validate with its own shared key, -1 is
                    // returned. The credentials set just above stay in place.
                    if(!ValidateTokenInternal(clienttoken, retASMSharedKey).StartsWith("{\"uak\":"))
                    {
                        //can't fetch the properties inside this client JWT
                        return "-1";
                    }
                    // On success the raw client token is kept as this session's token and
                    // returned, not "Ok". Callers tell failure apart by the negative code strings.
                    sessiontoken = clienttoken;
                    return clienttoken;
                }
                else
                    return "-6"; // Not able to create new loginToken with the ASM micro-service with the TOTP provided

            }
            else
                return "-8"; // Webserver is down. Not able to connect

        }

        public string FetchLoggedInUser()
        {
            // The session token is validated with the shared key taken from its own claims, and
            // the resulting text is parsed as JSON. Text that is not JSON gives "". A JSON reply
            // without the field gives null rather than "".
            String result = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
            dynamic json = null;
            try
            {
                json = JsonConvert.DeserializeObject<dynamic>(result);
                return (string)json["useremail"];
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        private string FetchExternalIdentityToken()
        {
            String result = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
            dynamic json = null;
            try
            {
                json = JsonConvert.DeserializeObject<dynamic>(result);
                // This works the same as FetchLoggedInUser, but reads the IdentityToken claim.
                return (string)json["IdentityToken"];
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        private string FetchHexa8SharedKey()
        {
            String result = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
            dynamic json = null;
            try
            {
                json = JsonConvert.DeserializeObject<dynamic>(result);
                // This works the same as FetchLoggedInUser, but reads the Hexa8SharedKey claim.
                return (string)json["Hexa8SharedKey"];
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        public async Task<string> Whois(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                string urlnew =  new UriBuilder(uri) { Path = "/api/resourceinfo" }.Uri.ToString();
                return await PerformHttpGetRequest("", urlnew, "", "");
            }
            catch(Exception ex)
            {
                // An invalid URL or a failed request yields "". That makes it indistinguishable
                // from an empty answer.
                return "";
            }
        }

        /// <summary>
        /// If the Client code publised at this server and this connection has the right to see the clientcode it will return it. Blank otherwise
        /// </summary>
        /// <param name="url">URL to check</param>
        /// <returns></returns>
        public async Task<string> FetchExternalClientcode(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                string urlnew = new UriBuilder(uri) { Path = "/api/clientcode" }.Uri.ToString();
                string resvalue = await PerformHttpGetRequest("", urlnew, "", "");
                dynamic json = JsonConvert.DeserializeObject<dynamic>(resvalue);
                // The reply field name contains a space ("Client Code"). A reply that is not JSON,
                // or a failed request, gives "".
                return (string)json["Client Code"];
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        public async Task<string> Whocontrols(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                // This builds the URL the same way as Whois, but asks for the token server info.
                string urlnew = new UriBuilder(uri) { Path = "/api/tokenserverinfo" }.Uri.ToString();
                return await PerformHttpGetRequest("", urlnew, "", "");
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        private async Task<string> FetchPublishedApps(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                // This builds the URL the same way as Whois, but asks for the list of published
                // apps.
                string urlnew = new UriBuilder(uri) { Path = "/api/getpublishedapps" }.Uri.ToString();
                return await PerformHttpGetRequest("", urlnew, "", "");
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        private async Task<string> FetchResourceServerPublishedApps(string resourceserverurl)
        {
            try
            {
                // Each step's reply is used as the URL for the next step: resource server, then
                // its token server, then that server's apps. If any reply is not an absolute URL,
                // the next step returns "", so the chain ends with "".
                string Resourceinfo = await Whois(resourceserverurl);
                string TokenserverInfo = await Whocontrols(Resourceinfo);
                return await FetchPublishedApps(TokenserverInfo);
            }
            catch (Exception ex)
            {
                return "";
            }
        }
 }
}
