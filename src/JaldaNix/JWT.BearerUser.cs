using ZaldaDorASKClientLibrary.ZaldaDor;
using Newtonsoft.Json;
using System;

namespace JaldaNix
{
    public partial class JWT
    {
        public string FetchBearerUser()
        {

            try
            {
                dynamic d = JsonConvert.DeserializeObject(HEClient.DecryptMessageUsingSharedKey(bearertoken.ToString().Split("|")[4].ToString(), bearertoken.Split("|")[3].ToString()));
                var Author = d.SENDER.ToString().ToLower();

                var Verifier = d.RECEIVER.ToString().ToLower();

                var SignedData = d.BODY.ToString();

                if (Author == "auth.tokenservice.example" && Verifier == Issuer.ToLower().Trim())
                {

                    var X = SignedData.Split("|")[5].ToString();

                    long exp = 0;
                    try
                    {
                        if (long.TryParse(X, out exp) == false)
                        {
                            exp = 0;
                        }
                    }
                    catch
                    {
                        exp = 0; 
                    }
                    if ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds < exp && exp > 0)

                        return ((string)SignedData.Split("|")[3].ToString());

                    return "";
                }
                return "";
            }

            catch
            {
                return "";
            }
        }
    }

}
