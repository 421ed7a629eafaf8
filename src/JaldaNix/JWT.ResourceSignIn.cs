/*
 * Builds encrypted request tokens and exchanges them with a token server so a resource client can
 * get a login token or an encrypted resource ID. The public methods fetch the server's resource
 * string from /api/resourceinfo, put a pipe-delimited BODY into the shared payload, encrypt it
 * with CreateEncryptedJWTTokenDirect, post it, validate the reply and return the second pipe field
 * of its BODY. The private builders only produce the encrypted request; the login-token builders
 * reuse the shared clientcode, clientid and tokenserverurl fields and start a session when
 * clientcode is blank. Failures become an empty string, except the password checks, which return
 * "Error :: " messages. Because the payload list is shared, it is cleared and filled immediately
 * before each token is created.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;


namespace JaldaNix
{
    public partial class JWT
    {
        /// <summary>
        /// Reads the login token and secret from environment variables and builds an inner request
        /// from the secret. It wraps that request, the client ID and the login token's first
        /// segment in a token encrypted for the server's resource string. Returns the second pipe
        /// field of the reply's BODY, or "" on any failure or unexpected reply.
        /// </summary>
        public string BuildAndFetchResourceClientLoginTokenFromToknServer(string clientid, string tokenserverurl)
        {
            try
            {
                // GetEnvironmentVariable returns null for an unset variable, so ToString throws
                // here and the outer catch returns "".
                string logintoken = System.Environment.GetEnvironmentVariable("HEXA8_LOGINTOKEN").ToString().Trim();
                string secret = System.Environment.GetEnvironmentVariable("HEXA8_SECRET").ToString().Trim();
                string logintokenrequest = BuildResourceClientLoginTokenReqToZaldaDor(clientid, tokenserverurl, secret);
                // The local is emptied after its single use; the environment variable itself is
                // unchanged.
                secret = "";
                // Blocks until the asynchronous GET completes, and its exceptions surface here and
                // reach the outer catch. An empty reply ends the flow with "".
                string tokenserverresource = PerformHttpGetRequest("", tokenserverurl + "/api/resourceinfo", "", "").ConfigureAwait(false).GetAwaiter().GetResult();
                if (tokenserverresource.Length > 0)
                {
                    // Only the part of the login token before the first dot is sent, e.g.
                    // "aaa.bbb.ccc" gives "aaa". Field order is prefix, client ID, that segment,
                    // inner request.
                    string body = "RESOURCE-LOGIN-TOKEN-REQ" + "|" + clientid + "|" +  logintoken.Split(".")[0] + "|" + logintokenrequest;
                    // Resets the shared payload so only this BODY is present when the token is
                    // created two lines below.
                    ClearAllPayloadItems();
                    AddPayloadItem("BODY", body);
                    string requestjwt = CreateEncryptedJWTTokenDirect(tokenserverresource.Trim(), 2);
                    string encryptedreply = PerformHttpWebRequest("", tokenserverurl + "/api/fetch-encrypted-resourcetoken", requestjwt, "").ConfigureAwait(false).GetAwaiter().GetResult();
                    string clientlogintokenresponse = ValidateTokenDirect(encryptedreply);
                    // Two substring checks gate the reply: it must name the response type and
                    // contain the trimmed resource string fetched earlier, otherwise "" is
                    // returned.
                    if (clientlogintokenresponse.Contains("RESOURCE-LOGIN-TOKEN-RESPONSE"))
                    {
                        if (clientlogintokenresponse.Contains(tokenserverresource.Trim()))
                        {
                            object jsonObject = null;
                            try
                            {
                                jsonObject = JsonConvert.DeserializeObject(clientlogintokenresponse);
                                // The reply is parsed as JSON and BODY is split on '|', so a BODY
                                // of "RESOURCE-LOGIN-TOKEN-RESPONSE|tok123|x" yields "tok123". A
                                // missing BODY or fewer than two fields throws and falls to the
                                // catch.
                                return ((dynamic)jsonObject)["BODY"].ToString().Split("|")[1].Trim();
                            }
                            catch
                            {
                                return "";
                            }
                        }
                        else
                        {
                            return "";
                        }
                    }
                    else
                    {
                        return "";
                    }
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
        /// Creates a fresh code verifier and its challenge and sends them in an encrypted request.
        /// On a valid reply it returns "code|verifier|challenge", so the caller receives the
        /// verifier alongside the code. Any failure returns "".
        /// </summary>
        public string BuildAndFetchEncryptedResourceIDFromToknServer(string clientid, string tokenserverurl)
        {
            try
            {
                string codeverifier = GenerateCodeVerifier();
                string codechallenge = GenerateCodeChallenge(codeverifier);
                string encryptedchallenge = BuildResourceEncryptedIDReqToToknServer(clientid, codeverifier, codechallenge, tokenserverurl);
                string clientlogincode = "";
                string encryptedresponse = PerformHttpWebRequest("", tokenserverurl + "/api/fetch-encrypted-resourceid", encryptedchallenge, "").ConfigureAwait(false).GetAwaiter().GetResult();
                // An empty validation result is treated as a rejection.
                string validresponse = ValidateTokenDirect(encryptedresponse);
                if (validresponse.Length > 0)
                {
                    object jsonObject = null;
                    try
                    {
                        jsonObject = JsonConvert.DeserializeObject(validresponse);
                        // Same extraction as the login-token flow: the second '|' field of BODY,
                        // trimmed.
                        clientlogincode = ((dynamic)jsonObject)["BODY"].ToString().Split("|")[1].Trim();
                        return clientlogincode + "|" + codeverifier + "|" + codechallenge;
                    }
                    catch
                    {
                        return "";
                    }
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
        /// Builds, but does not send, an encrypted login-token request addressed to a fixed
        /// audience string, and returns "" if anything throws. Console output happens only when
        /// enableazlogging is true, and phase 35 prints the whole request token.
        /// </summary>
        private string BuildResourceClientLoginTokenReqToZaldaDorForAz(string zclientid, string ztoknserverurl)
        {

            if (enableazlogging == true)
            {
                Console.WriteLine("Logging Enabled : Processing Request ");
            }
            try
            {
                // Only when the shared clientcode field is blank are the clientid and
                // tokenserverurl fields overwritten from the arguments and a session started;
                // otherwise both arguments are ignored. A null clientcode throws on Trim, which
                // returns "".
                if (clientcode.Trim() == "")
                {
                    clientid = zclientid;
                    tokenserverurl = ztoknserverurl;
                    InitiateZaldaDorSession();
                }
                if (enableazlogging == true)
                {
                    Console.WriteLine("Logging Enabled : Processing Request Phase 33");
                }
                // A password from FetchRandomPassword fills the third field, and the body ends
                // with a trailing '|'.
                string body = "RESOURCE-LOGIN-TOKEN-REQUEST|" + clientcode + "|" + FetchRandomPassword() + "|";
                ClearAllPayloadItems();
                AddPayloadItem("BODY", body);
                // Reassigning the local does not change the string already passed to
                // AddPayloadItem.
                body = "";
                if (enableazlogging == true)
                {
                    Console.WriteLine("Logging Enabled : Processing Request Phase 34");
                }
                string requestjwt = CreateEncryptedJWTTokenDirect("auth.zaldador.com", 2);
                if (enableazlogging == true)
                {
                    Console.WriteLine("Logging Enabled : Processing Request Phase 35 " + requestjwt);
                }
                return requestjwt;
            }
            catch (Exception e)
            {
                if (enableazlogging == true)
                {
                    Console.WriteLine("Logging Enabled : Processing Request Phase 36 " + e.Message);
                }
                return "";
            }
        }

        /// <summary>
        /// Same steps, output and log lines as the Az variant above.
        /// </summary>
        private string BuildResourceClientLoginTokenReqToZaldaDorForCPU(string zclientid, string ztoknserverurl)
        {

            if (enableazlogging == true)
            {
                Console.WriteLine("Logging Enabled : Processing Request ");
            }
            try
            {
                if (clientcode.Trim() == "")
                {
                    clientid = zclientid;
                    tokenserverurl = ztoknserverurl;
                    InitiateZaldaDorSession();
                }
                if (enableazlogging == true)
                {
                    Console.WriteLine("Logging Enabled : Processing Request Phase 33");
                }
                string body = "RESOURCE-LOGIN-TOKEN-REQUEST|" + clientcode + "|" + FetchRandomPassword() + "|";
                ClearAllPayloadItems();
                AddPayloadItem("BODY", body);
                body = "";
                if (enableazlogging == true)
                {
                    Console.WriteLine("Logging Enabled : Processing Request Phase 34");
                }
                string requestjwt = CreateEncryptedJWTTokenDirect("auth.zaldador.com", 2);

                if (enableazlogging == true)
                {
                    Console.WriteLine("Logging Enabled : Processing Request Phase 35 " + requestjwt);
                }
                return requestjwt;
            }
            catch (Exception e)
            {
                if (enableazlogging == true)
                {
                    Console.WriteLine("Logging Enabled : Processing Request Phase 36 " + e.Message);
                }
                return "";
            }
        }

        /// <summary>
        /// Sends a caller-supplied password instead of a random one, after checking it. Validation
        /// failures return an "Error :: ..." message in place of a token, so callers must tell the
        /// two apart; exceptions still return "".
        /// </summary>
        private string BuildResourceClientLoginTokenReqToZaldaDorForCPU(string zclientid, string ztoknserverurl, string complexpassword)
        {

            if (enableazlogging == true)
            {
                Console.WriteLine("Logging Enabled : Processing Request ");
            }
            try
            {
                if (clientcode.Trim() == "")
                {
                    clientid = zclientid;
                    tokenserverurl = ztoknserverurl;
                    InitiateZaldaDorSession();
                }
                if (enableazlogging == true)
                {
                    Console.WriteLine("Logging Enabled : Processing Request Phase 33");
                }
                string body = "";


                // In a browser or WebAssembly runtime, judged by OSDescription being "Browser" or
                // "browser-wasm", the supplied password is ignored and a random one is used, so no
                // checks run.
                if (RuntimeInformation.OSDescription == "Browser" || RuntimeInformation.OSDescription == "browser-wasm")
                {
                    // Skip password validation and use a random password
                    Console.WriteLine("Logging Enabled : Warning :: Non-OS Environment, Ignoring Provided Password...");
                    body = "RESOURCE-LOGIN-TOKEN-REQUEST|" + clientcode + "|" + FetchRandomPassword() + "|";
                }
                else
                {
                    // Validate the custom password
                    if (string.IsNullOrEmpty(complexpassword))
                    {
                        // These messages print whether or not enableazlogging is set.
                        Console.WriteLine("Logging Enabled : Error :: Password cannot be empty.");
                        return "Error :: Password cannot be empty.";
                    }

                    // After the non-empty check, rules apply in order and the first failure
                    // returns: at least 16 characters, a lowercase letter, an uppercase letter,
                    // then one of !#$%^@. Digits are not required; "abcdefghijklmnoP" passes the
                    // first three and fails on the special-character rule.
                    if (complexpassword.Length < 16)
                    {
                        Console.WriteLine("Logging Enabled : Error :: Password must be at least 16 characters long.");
                        return "Error :: Password must be at least 16 characters long.";
                    }

                    if (!complexpassword.Any(char.IsLower))
                    {
                        Console.WriteLine("Logging Enabled : Error :: Password must contain at least one lowercase letter.");
                        return "Error :: Password must contain at least one lowercase letter.";
                    }

                    if (!complexpassword.Any(char.IsUpper))
                    {
                        Console.WriteLine("Logging Enabled : Error :: Password must contain at least one uppercase letter.");
                        return "Error :: Password must contain at least one uppercase letter.";
                    }

                    // Only these six characters count as special; others such as '&' or '*' do
                    // not.
                    string specialChars = "!#$%^@";
                    if (!complexpassword.Any(c => specialChars.Contains(c)))
                    {
                        Console.WriteLine("Logging Enabled : Error :: Password must contain at least one special character (!#$%^@).");
                        return "Error :: Password must contain at least one special character (!#$%^@).";
                    }

                    // Password is valid
                    body = "RESOURCE-LOGIN-TOKEN-REQUEST|" + clientcode + "|" + complexpassword + "|";
                }


                // Both branches arrive here with body set, and the payload is reset and given that
                // body before encryption.
                ClearAllPayloadItems();
                AddPayloadItem("BODY", body);
                body = "";
                if (enableazlogging == true)
                {
                    Console.WriteLine("Logging Enabled : Processing Request Phase 34-1");
                }
                string requestjwt = CreateEncryptedJWTTokenDirect("auth.zaldador.com", 2);

                if (enableazlogging == true)
                {
                    Console.WriteLine("Logging Enabled : Processing Request Phase 35-1 " + requestjwt);
                }
                return requestjwt;
            }
            catch (Exception e)
            {
                if (enableazlogging == true)
                {
                    Console.WriteLine("Logging Enabled : Processing Request Phase 36 " + e.Message);
                }
                return "";
            }
        }

        /// <summary>
        /// Builds an encrypted masked-ID request carrying the client code, verifier and challenge,
        /// encrypted for the resource string the server reports. Returns "" if that string is empty
        /// or anything throws. The clientcode and tokenserverurl parameters hide the fields of the
        /// same names, so those fields are neither read nor changed here.
        /// </summary>
        private string BuildResourceEncryptedIDReqToToknServerForAz(string clientcode, string codeverifier, string codechallenge, string tokenserverurl)
        {
            try
            {

                string body = "RESOURCE-MASKED-ID-REQ|" + clientcode + "|" + codeverifier + "|" + codechallenge + "|";
                ClearAllPayloadItems();
                AddPayloadItem("BODY", body);
                // The resource string is fetched on every call, and its trimmed form becomes the
                // target passed to CreateEncryptedJWTTokenDirect.
                string tokenserverresource = PerformHttpGetRequest("", tokenserverurl + "/api/resourceinfo", "", "").ConfigureAwait(false).GetAwaiter().GetResult();
                if (tokenserverresource.Length > 0)
                {
                    return CreateEncryptedJWTTokenDirect(tokenserverresource.Trim(), 2);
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
    }
}
