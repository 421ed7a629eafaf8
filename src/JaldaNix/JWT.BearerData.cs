using Newtonsoft.Json;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Newtonsoft.Json.Linq;

using System.Security.Cryptography;


namespace JaldaNix
{
    public partial class JWT
    {

        public string DecryptBearerMessage(byte[] encrypteddata, string encryptedcodeverifier, string mode)
        {
            var encrypted = string.Empty;
            if (mode == "Q")
            {
                ALEModeCount = 3;
            }
            else
            {
                ALEModeCount = 5;
            }
            try
            {
                var textdata = JsonConvert.DeserializeObject<dynamic>(HEClient.DecryptMessageUsingSharedKey(bearertoken.ToString().Split("|")[4].ToString(), bearersharedkey));
                string sender = textdata["SENDER"].ToString().ToLower();
                string reciever = textdata["RECEIVER"].ToString().ToLower();
                string body = textdata["BODY"].ToString();
                if ((sender == "auth.tokenservice.example" || Issuer.ToLower().Trim() == reciever))
                {
                    string str = body.Split("|")[5].ToString();
                    long epoctimestamp = 0;
                    try
                    {
                        var result = long.TryParse(str, out epoctimestamp);
                    }
                    catch
                    {
                        epoctimestamp = 0;
                    }
                    DateTime utcDate = DateTime.UtcNow;
                    var timestamp = utcDate.Subtract(new DateTime(1970, 1, 1));
                    if ((long)timestamp.TotalSeconds < epoctimestamp && epoctimestamp > 0)
                    {
                        var hasheddata = bearertoken.Split("|")[0].ToString().ToLower().Trim();
                        if (bearertoken.Split("|")[1].ToString() == "1")
                        {
                            var ty = AES_Default_Decrypt(body.Split("|")[4].ToString().Trim(), encryptedcodeverifier);
                            string code_verifier = ty.ToString().Split("|")[1];
                            var hashofverifier = body.Split("|")[0].ToString();
                            var measured_metric_string = body.Split("|")[1].ToString();
                            var hashofauthdata = body.Split("|")[3].ToString();
                            var add = Get512Hash(hashofverifier.Trim() + hashofauthdata.ToLower().Trim() + GenerateCodeChallenge(code_verifier.ToString()).ToLower().Trim() + bearertoken.ToString().Split("|")[4].ToLower().Trim() + measured_metric_string.Trim());
                            if (add.ToLower() == hasheddata)
                            {
                                encrypted = Convert.ToBase64String(AES_Fast_Decrypt(code_verifier.Trim() + body.Split("|")[4].ToString() + code_verifier.Trim(), encrypteddata));
                            }
                            else
                            {
                                encrypted = "Error: Token Validation Failed. (-1)";
                            }
                        }
                        else
                        {
                            AES_Default_Decrypt(body.Split("|")[4].ToString().Trim(), encryptedcodeverifier);
                            var hashofverifier = body.Split("|")[0].ToString();
                            var measured_metric_string = body.Split("|")[1].ToString();
                            var hashofauthdata = body.Split("|")[3].ToString();
                            var add = Get512Hash(hashofverifier.Trim() + hashofauthdata.ToLower().Trim() + bearertoken.ToString().Split("|")[4].ToLower().Trim() + measured_metric_string.Trim());
                            if (add.ToLower() == hasheddata)
                            {
                                encrypted = Convert.ToBase64String(AES_Default_Decrypt(body.Split("|")[4].ToString().Trim(), encrypteddata));
                            }
                            else
                            {
                                encrypted = "Error: Token Validation Failed. (-2)";
                            }
                        }
                    }
                    else
                    {
                        encrypted = "Error: Token Expired. (-3)";
                    }
                }
                else
                {
                    encrypted = "Error: Invalid Token Validation Failed. (-4)";
                }

            }
            catch (Exception ex)
            {
                encrypted = "Error: Unknown Error. ( " + ex.Message + " )";
            }
            return encrypted;
        }



    }
}
