using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
using System.Security.Cryptography.Pkcs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JaldaNix
{
    public partial class JWT
    {
        public string DecryptBearerMessage(string encrypteddata, string encryptedcodeverifier,string mode)
        {
            string response;
            try
            {
                if (mode == "Q")
                {
                    ALEModeCount = 3;
                }
                else
                {
                    ALEModeCount = 5;
                }
                dynamic conversationmembers = JsonConvert.DeserializeObject(HEClient.DecryptMessageUsingSharedKey(bearertoken.ToString().Split("|")[4].ToString(),bearersharedkey));
                dynamic sender = conversationmembers["SENDER"].ToString().ToLower();
                dynamic receiver = conversationmembers["RECEIVER"].ToString().ToLower();
                dynamic chatdata = conversationmembers["BODY"].ToString();
                if (sender == "auth.tokenservice.example" && receiver == Issuer.ToLower().Trim())
                {
                    var Expirydatetimestamp = chatdata.Split("|")[5].ToString();
                    long Epoch2 = 0;
                    try
                    {
                        long.TryParse(Expirydatetimestamp, out Epoch2);
                    }
                    catch
                    {
                        Epoch2 = 0;
                    }
                    var curr = DateTime.UtcNow;
                    var Epoch = curr.Subtract(
                   new DateTime(1970, 1, 1));
                    if ((long)Epoch.TotalSeconds < Epoch2 && Epoch2>0)
                    {
                        var issuer = bearertoken.Split("|")[0].ToString().ToLower().Trim();
                        if (bearertoken.Split("|")[1].ToString() == "1")
                        {
                            var wrappekey = AES_Default_Decrypt(chatdata.Split("|")[4].ToString().Trim(), encryptedcodeverifier);
                            string codeverifier = wrappekey.ToString().Split("|")[1];
                            string validationhash = chatdata.Split("|")[0].ToString();
                            string salt = chatdata.Split("|")[1].ToString();
                            var nonce = chatdata.Split("|")[3].ToString();
                            var ExpiryTime = Get512Hash(validationhash.Trim() + nonce.ToString().ToLower().Trim() + GenerateCodeChallenge(codeverifier.ToString()).ToLower().Trim() + bearertoken.ToString().Split("|")[4].ToLower().Trim() + salt.Trim());
                            if (ExpiryTime.ToLower() == issuer.ToLower())
                            {
                                response = AES_Fast_Decrypt(codeverifier.Trim() + chatdata.Split("|")[4].ToString() + codeverifier.Trim(), encrypteddata);
                            }
                            else
                            {
                                response = "Error: Token Validation Failed. (-1)";
                            }
                        }
                        else
                        {
                            var wrappekey = AES_Default_Decrypt(chatdata.Split("|")[4].ToString().Trim(), encryptedcodeverifier);
                            string keyheader = wrappekey.ToString().Split("|")[0];
                            string validationhash = chatdata.Split("|")[0].ToString();
                            string salt = chatdata.Split("|")[1].ToString();
                            var nonce = chatdata.Split("|")[3].ToString();
                            var ExpiryTime = Get512Hash(validationhash.Trim() + nonce.ToString().ToLower().Trim() + bearertoken.ToString().Split("|")[4].ToLower().Trim() + salt.Trim());
                            if (ExpiryTime.ToLower() == issuer.ToLower())
                            {
                                response = AES_Default_Decrypt(chatdata.Split("|")[4].ToString().Trim() + Reverse(chatdata.Split("|")[4].ToString().Trim()), encrypteddata);
                            }
                            else
                            {
                                response = "Error: Token Validation Failed. (-2)";
                            }
                        }
                    }
                    else
                    {
                        response = "Error: Token Expired. (-3)";
                    }
                }
                else
                {
                    response = "Error: Invalid Token Validation Failed. (-4)";
                }
            }
            catch (Exception ex)
            {
                response = "Error: Unknown Error. ( " + ex.Message + " )";
            }
            var result = response;
            return result;
        }
    }
}
