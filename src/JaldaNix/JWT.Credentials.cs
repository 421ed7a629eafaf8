/*
 * Holds per-instance state for a partial JWT class, configures the ASKClient it uses and reads
 * pipe-delimited bearer tokens. A SetZaldaDorCredentials overload must run first, because it sets
 * both HEClient and Issuer, and FetchBearerUser needs both to decrypt a token and match its
 * receiver. A token is stored with SetBearerCaptchaToken. The Fetch and SetBearerSharedKey methods
 * then split it on '|': a '|K|' marker means the token carries its own key in its fourth segment,
 * and '|T|' means the caller must supply the key. Every parsing method turns a missing token or
 * too few segments into an empty string or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using Microsoft.IdentityModel.Tokens;
using System.Linq;
using System.Security.Cryptography;
using SQLite;
using Jose;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using ZaldaDorASKClientLibrary.ZaldaDor;
using DeviceId;
namespace JaldaNix
{
    public partial class JWT
    {
        Dictionary<string, Object> _payload;
        ZaldaDorASKClientLibrary.ZaldaDor.ASKClient InternalHEClient;
        ZaldaDorASKClientLibrary.ZaldaDor.ASKClient InternalHEClient2;
        long issuedat;
        string databasePath;
        private SQLiteConnection dbconn;
        Dictionary<string, string> destinationkeys;
        public Dictionary<string, string> pkcelist;
        string clientid;
        string tokenserverurl;
        List<string> tokenserverurls;
        string clientcode;
        string codeverifier;
        string codechallenge;
        string captchacode;
        string shortcaptchacode;
        string secretcode;
        /// <summary>
        /// Null until SetBearerCaptchaToken runs; each reader below catches the resulting
        /// exception.
        /// </summary>
        string bearertoken;
        /// <summary>
        /// Set only by SetBearerSharedKey, either from the token's fourth segment or from the
        /// caller's argument.
        /// </summary>
        string bearersharedkey;
        string qrresponsecode;
        bool sessiondirect;
        bool qsessiondirect;
        int ALEModeCount;
        /// <summary>
        /// Static, so one HttpClient instance is shared by all JWT objects.
        /// </summary>
        static HttpClient httpClient;
        static String protectionhash;
        static String sourceiplist;
        public bool enableazlogging;
        string clientscope;
        string requestedscope;
        string asmkgt;
        string asmsharedkey;
        bool asminit;
        string pk;
        double pkissuedat;
        public string jsemailid;
        public string jscaptchacode;
        public string jsprivatemessage;
        public string jsprivateencryptedmessage;
        public string jsdestination;
        public string jsmessage;
        public string jsencryptedmessage;
        public string jsincominguserid;
        public string jsuserid;
        public string handlerdestination;
        public void EnableDirect()
        {
            if (enableazlogging==true)
            {
                Console.WriteLine("Enabling Direct Connection Mode..");
            }
            // HEClient must already be created by a SetZaldaDorCredentials overload, or this call
            // throws.
            HEClient.EnableDirect();
        }
        public void SetZaldaDorCredentials(string LoginToken, string issuer, string Password)
        {
            // FetchBearerUser later compares Issuer, lowercased and trimmed, with the decrypted
            // RECEIVER. Whichever credential setter ran last decides its value, and that includes
            // the SetZaldaDor2Credentials methods.
            Issuer = issuer;
            HEClient = new ASKClient(LoginToken, issuer, Password);
            // An empty key is passed when the caller supplies none.
            HEClient.SetRapidAPIKey("");
        }
        public void SetZaldaDorCredentials(string LoginToken, string issuer, string Password, string apikey)
        {
            Issuer = issuer;
            HEClient = new ASKClient(LoginToken, issuer, Password);
            HEClient.SetRapidAPIKey(apikey);
        }
        public void SetZaldaDorCredentials(string LoginToken, string resource, string owner, string Password, string apikey)
        {
            Issuer = resource;
            HEClient = new ASKClient(LoginToken, resource, owner, Password, true);
            HEClient.SetRapidAPIKey(apikey);
        }
        void SetZaldaDor2Credentials(string LoginToken, string issuer, string Password)
        {
            Issuer = issuer;
            InternalHEClient = new ASKClient(LoginToken, issuer, Password);
        }
        public void SetZaldaDor2Credentials(string LoginToken, string resource, string owner, string Password)
        {
            Issuer = resource;
            InternalHEClient = new ASKClient(LoginToken, resource, owner, Password, false);
        }
        public void SetBearerCaptchaToken(string token)
        {
            bearertoken = token;
        }
        public void SetALEMode(string mode)
        {
            // The comparison is case-sensitive: only exactly "Quick" gives 3, while "quick", null
            // or anything else gives 5.
            if (mode == "Quick")
            {
                ALEModeCount = 3;
            }
            else
            {
                ALEModeCount = 5;
            }
        }
        public string FetchBearerTokenType()
        {
            try
            {
                // '|T|' is tested before '|K|', so a token holding both markers reports as needing
                // a shared key.
                if (bearertoken.Contains("|T|"))
                {
                    return "Requires SharedKey";
                }
                else if (bearertoken.Contains("|K|"))
                {
                    return "Independent Token";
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
        public bool SetBearerSharedKey(string sharedkey)
        {
            try
            {
                // '|K|' is checked first. For 'a|K|b|key|x', Split gives ['a','K','b','key','x']
                // and index 3 yields 'key'; the argument is ignored in this branch.
                if (bearertoken.Contains("|K|"))
                {
                    bearersharedkey = bearertoken.Split("|")[3];
                    return true;
                }
                else if (bearertoken.Contains("|T|"))
                {
                    bearersharedkey = sharedkey;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                // A null token, or a '|K|' token with fewer than four segments, lands here.
                return false;
            }
        }
        public bool SetBearerSharedKey()
        {
            try
            {
                if (bearertoken.Contains("|K|"))
                {
                    bearersharedkey = bearertoken.Split("|")[3];
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        public string FetchBearerTokenTime()
        {
            try
            {
                // This is the same fourth segment that SetBearerSharedKey treats as the key in
                // '|K|' tokens.
                return bearertoken.Split("|")[3];
            }
            catch
            {
                return "";
            }
        }
        public string FetchBearerUser(string sharedkey)
        {
            try
            {
                // The fifth segment is the ciphertext. It must decrypt with the shared key to JSON
                // holding SENDER, RECEIVER and BODY.
                var tokencontent = JsonConvert.DeserializeObject<dynamic>(HEClient.DecryptMessageUsingSharedKey(bearertoken.Split("|")[4], sharedkey.ToString()));
                var sender = tokencontent["SENDER"].ToString().ToLower();
                var receiver = tokencontent["RECEIVER"].ToString().ToLower();
                var body = tokencontent["BODY"].ToString();
                // Sender and receiver are lowercased but not trimmed, while Issuer is both, so
                // spaces around the token's receiver make the match fail.
                if (sender == "auth.tokenservice.example" && receiver == Issuer.ToLower().Trim())
                {
                    var expiry = body.Split("|")[5];
                    long expirytime = 0;
                    try
                    {
                        // An unparsable expiry leaves expirytime at 0, which the check below
                        // rejects.
                        long.TryParse(expiry, out expirytime);
                    }
                    catch
                    {
                        expirytime = 0;
                    }
                    // Current Unix seconds must be strictly below the expiry. With expiry 1000 and
                    // now 999 the user is returned; at 1000 it is not.
                    if ((long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds < expirytime && expirytime > 0)
                    {
                        // The user is the fourth pipe segment of the decrypted body.
                        return body.Split("|")[3];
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
                // Failed decryption, bad JSON, missing fields, a null Issuer or a short body all
                // end here with an empty result.
                return "";
            }
        }
    }
}
