/*
 * Checks captcha answers during login in two ways. VerifyCaptchaForEmail decrypts a verification
 * code through HEClient, splits its BODY into an encrypted captcha, a timestamp and a signature,
 * and compares that signature with Get512Hash of the joined fields. VerifyLoginOnline reads the
 * email and display name from sessiontoken and decrypts the answer with the key that captchas
 * holds for selectedcaptcha. It then runs the same signature check and, on a match, fetches a
 * dynamic user id. Both methods turn every exception into a failure result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using ZaldaDorASKClientLibrary.ZaldaDor;
using Timer = System.Timers.Timer;
using System.Timers;
using DeviceId;
using System.IdentityModel.Tokens.Jwt;
using System.Net.NetworkInformation;
using System.Buffers.Binary;
using System.Net.Http;
using System.Security;
using QRCoder;

namespace JaldaNix
{
    public partial class JWT
    {
        /// <summary>
        /// Must be assigned before VerifyCaptchaForEmail runs; if it is null, the call throws
        /// inside the try and the method returns false.
        /// </summary>
        public ZaldaDorASKClientLibrary.ZaldaDor.ASKClient HEClient;
        private string Issuer = "auth.example";
        /// <summary>
        /// Maps captcha identifiers to keys; VerifyLoginOnline looks up selectedcaptcha here to get
        /// its decryption key.
        /// </summary>
        private Dictionary<string, string> captchas = new Dictionary<string, string>();
        private string selectedcaptcha;
        /// <summary>
        /// sessiontoken must hold a token before VerifyLoginOnline; dynamicuserid is only refreshed
        /// after a signature match.
        /// </summary>
        private string dynamicuserid, sessiontoken;
        public bool VerifyCaptchaForEmail(string emailid, string captchavalue, string key, string verificationcode)
        {
            try
            {
                string jsonreply = HEClient.DecryptMessageUsingSharedKey(verificationcode, key);
                var replydata = JsonConvert.DeserializeObject<dynamic>(jsonreply);

                // BODY must have at least three pipe-separated fields; with fewer, the index
                // throws and the catch returns false.
                var encryptedinnercaptcha = replydata["BODY"].ToString().Split('|')[0];

                var requestertimestamp = replydata["BODY"].ToString().Split('|')[1]; 
                var jsonsignature = replydata["BODY"].ToString().Split('|')[2];

                // Issuer and email are trimmed and lowercased, but the captcha answer is only
                // trimmed, so a change in its case changes the hash and fails.
                if (Get512Hash(Issuer.Trim().ToLower() + emailid.Trim().ToLower() +
                    encryptedinnercaptcha.Trim() + captchavalue.Trim() + requestertimestamp.Trim()) == jsonsignature)
                {
                    return true;
                }
            }
            catch
            {
                // A decryption, JSON or missing-BODY error gives the same false as a signature
                // mismatch.
                return false;
            }
            return false;
        }
        public string VerifyLoginOnline(string captchavalue)
        {
            try
            {
                // The shared key used to validate the token is itself derived from that token.
                string refreshpayload = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
                string email = "";
                string displayname = "";

                displayname = GetUserResourceFromJWT(sessiontoken);
                dynamic refreshobj = null;
                try
                {
                    refreshobj = JsonConvert.DeserializeObject<dynamic>(refreshpayload);
                    email = refreshobj["useremail"];
                }
                catch
                {
                    // A payload that is not JSON or lacks useremail gets this session-specific
                    // message instead of the outer generic one.
                    return "Error: Invalid Session. Use a different session.";
                }

                string selectedkey = "";

                // When selectedcaptcha has no entry, selectedkey is left null and still passed on.
                captchas.TryGetValue(selectedcaptcha, out selectedkey);
                string decryptedpayload = AES_Decrypt(selectedkey, captchavalue, email);
                var encryptedinnercaptcha = decryptedpayload.Split("|")[0];
                var requestertimestamp = decryptedpayload.Split("|")[1];
                var jsonsignature = decryptedpayload.Split("|")[2];

                // Same hash layout as the email path, except that the display name from the token
                // takes the issuer's place.
                if (Get512Hash(displayname.Trim().ToLower() + email.Trim().ToLower() + encryptedinnercaptcha.Trim() +
                    captchavalue.Trim() + requestertimestamp.Trim()) == jsonsignature)
                {
                    this.dynamicuserid = FetchDynamicUSERIDFromAuthzServer();
                    // A result of 100 characters or fewer counts as failure; a longer one fails
                    // only if it contains "Error" or starts with "eyJhb".
                    if (this.dynamicuserid.Length > 100)
                    {
                        if (this.dynamicuserid.Contains("Error") || this.dynamicuserid.StartsWith("eyJhb"))
                        {
                            GetACaptcha(); // if an error occurred regenerate captcha for the next time
                            return "Error: Login Failed. Try again [" + this.dynamicuserid + "]";
                        }
                        else
                        {
                            return "Ok";
                        }
                    }
                    else
                    {
                        GetACaptcha(); // if an error occurred regenerate captcha for the next time
                        return "Error: Login Failed. Try again [" + this.dynamicuserid + "]";
                    }
                }
                else
                {
                    GetACaptcha();
                    return "Error: Captcha Verification failed. Try again";
                }
            }


            catch
            {
                // Token validation errors and decrypted payloads with fewer than three fields also
                // end here.
                return "Error: Unable to verify your Login. Try again";
            }
        }

    }
}
