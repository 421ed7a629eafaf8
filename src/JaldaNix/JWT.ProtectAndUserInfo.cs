/*
 * Methods on the partial JWT class that read the session token, validate it with a key taken from
 * that same token, and pull keys and settings out of its JSON payload. ProtectMessage and
 * DechipherMessage hand the payload's selfsharedkey to InternalHEClient to encrypt or decrypt
 * text. Retrieveuserinfo builds an encrypted claim, packs it with other items into a request JWT,
 * posts it to the token server's userinfo endpoint and checks the reply. GetClientHash
 * fingerprints the running executable. Failures come back as fixed or empty strings, not
 * exceptions.
 */
using System;
using JaldaNix;
using Newtonsoft.Json;
using DeviceId;
using System.Diagnostics;
using ZaldaDorASKClientLibrary.ZaldaDor;
using System.Security.Cryptography;
using System.IO;

namespace JaldaNix
{
    public partial class JWT
    {
        public string ProtectMessage(string message)
        {
            // The session is revalidated on every call. Any exception while parsing the payload or
            // reading its fields is caught below and turns into the fixed failure text.
            string sessionpayload = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
            bool haserror = false;
            dynamic sessiondata = null;
            string selfsharedkey = "";
            string loggedinuser = "";
            try
            {
                sessiondata = JsonConvert.DeserializeObject<dynamic>(sessionpayload);
                selfsharedkey = sessiondata["selfsharedkey"];
                // The logged-in user is passed as the first argument to the encrypt call, so an
                // error fetching it also counts as a failure.
                loggedinuser = FetchLoggedInUser();
            }
            catch
            {
                sessiondata = null;
                selfsharedkey = "";
                haserror = true;
            }
            if (haserror == false)
            {
                return InternalHEClient.EncryptMessageUsingSharedKey(loggedinuser, message, selfsharedkey);
            }
            else
            {
                // Callers get this as an ordinary string and can only tell it apart from
                // ciphertext by comparing the text.
                return "Unable To Protect Message";
            }
        }

        public string DechipherMessage(string message)
        {
            string sessionpayload = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
            bool haserror = false;
            dynamic sessiondata = null;
            string selfsharedkey = "";
            try
            {
                sessiondata = JsonConvert.DeserializeObject<dynamic>(sessionpayload);
                selfsharedkey = sessiondata["selfsharedkey"];
            }
            catch
            {
                sessiondata = null;
                selfsharedkey = "";
                haserror = true;
            }
            if (haserror == false)
            {
                // Uses the same selfsharedkey payload field that ProtectMessage encrypts with.
                return InternalHEClient.DecryptMessageUsingSharedKey(message, selfsharedkey);
            }
            else
            {
                return "Unable To Dechiper Message";
            }
        }

        public string GetClientHash()
        {
            try
            {
                using (SHA512 sha512 = SHA512.Create())
                {
                    // Hashes the main module's file on disk. The null-forgiving operator means a
                    // null MainModule throws, and the catch turns that into "". SHA-512 yields 64
                    // bytes, which become 128 uppercase hex characters once the dashes are
                    // stripped.
                    using (System.IO.FileStream objFile = new System.IO.FileStream(Process.GetCurrentProcess().MainModule!.FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        byte[] hashValue = sha512.ComputeHash(objFile);
                        return BitConverter.ToString(hashValue).Replace("-", "").ToUpper();
                    }
                }
            }
            catch
            {
                return "";
            }
        }

        public string Retrieveuserinfo(string encryptedtext)
        {
            // The destination user id is read from the incoming message before the session is
            // touched. It becomes the request's Destination item.
            string useridfrommessage = FetchEncryptedUserIDFromMessage(encryptedtext);
            string sessionpayload = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
            bool haserror = false;
            dynamic sessiondata = null;
            string logintoken = "";
            string tokenserver = "";
            string tokenserversharedkey = "";
            string uak = "";
            try
            {
                sessiondata = JsonConvert.DeserializeObject<dynamic>(sessionpayload);
                logintoken = GetLoginTokenFromJWT(sessiontoken);
                tokenserver = sessiondata["tokenserver"];
                tokenserversharedkey = sessiondata["tokenserversharedkey"];
                uak = sessiondata["uak"];
            }
            catch
            {
                sessiondata = null;
                haserror = true;
            }
            if (haserror == false)
            {
                // The claim has the form "Authenticated User Claim|<useremail>|<logintoken>". It
                // is encrypted for the token server, and an empty result aborts with "".
                string claim = "Authenticated User Claim" + "|" + sessiondata["useremail"] + "|" + logintoken;
                string encryptedclaim = HEClient.EncryptMessageUsingUAK(tokenserver, claim, uak, tokenserversharedkey);
                if (encryptedclaim != "")
                {
                    // Payload items are instance state, so leftovers from earlier requests are
                    // cleared before these seven items are added for the request JWT.
                    ClearAllPayloadItems();
                    AddPayloadItem("ClientID", clientid);
                    AddPayloadItem("User", sessiondata["useremail"]);
                    AddPayloadItem("EncryptedClaim", encryptedclaim);
                    AddPayloadItem("Request", "fetch-consent-qrcode");
                    AddPayloadItem("Destination", useridfrommessage);
                    AddPayloadItem("ProtectionHash", protectionhash);
                    AddPayloadItem("ClientScope", FetchClientScope());
                    string requestjwt = CreateEncryptedJWTTokenUsingSharedKeyWithClientId(tokenserver, 2, GetKGTFromJWT(sessiontoken), tokenserversharedkey, clientid, Get512Hash(logintoken));
                    string returnedtoken = "";
                    // At most two attempts are made. If both replies are empty, the loop sleeps 3
                    // s after each one, including the last, so up to 6 s are spent waiting before
                    // parsing "".
                    for (int i = 0; (returnedtoken == "" && i < 2); i++)
                    {
                        // Blocks synchronously on the asynchronous request.
                        returnedtoken = PerformHttpWebRequest("", tokenserverurl + "/api/userinfo", requestjwt, "").ConfigureAwait(false).GetAwaiter().GetResult();
                        if (returnedtoken == "")
                        {
                            System.Threading.Thread.Sleep(3000);
                        }
                    }
                    try
                    {
                        sessiondata = JsonConvert.DeserializeObject<dynamic>(ValidateTokenUsingSharedKey(returnedtoken, tokenserversharedkey));
                        // The reply is accepted only if its BODY contains "USERINFO|". A failed
                        // validation or parse, including one caused by an empty reply, falls into
                        // the catch and returns "".
                        if (sessiondata["BODY"].ToString().Contains("USERINFO" + "|"))
                        {
                            return sessiondata["BODY"].ToString();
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
    }
}
