/*
 * Returns the user value carried in the current bearer token. It returns an empty string when the
 * token is unreadable, comes from an unexpected sender or receiver, or has expired. Unlike the
 * decrypt methods, it opens token field 4 using token field 3 as the key rather than
 * bearersharedkey.
 */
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
                dynamic tokencontent = JsonConvert.DeserializeObject(HEClient.DecryptMessageUsingSharedKey(bearertoken.Split("|")[4], bearertoken.Split("|")[3]));
                var sender = tokencontent.SENDER.ToString().ToLower();

                var receiver = tokencontent.RECEIVER.ToString().ToLower();

                var body = tokencontent.BODY.ToString();

                if (sender == "auth.tokenservice.example" && receiver == Issuer.ToLower().Trim())
                {

                    // BODY field 5 is a Unix expiry in seconds, and unparsable text gives 0, which
                    // counts as expired.
                    var expiry = body.Split("|")[5];

                    long expirytime = 0;
                    try
                    {
                        if (long.TryParse(expiry, out expirytime) == false)
                        {
                            expirytime = 0;
                        }
                    }
                    catch
                    {
                        expirytime = 0; 
                    }
                    // While the token is unexpired, BODY field 3 is returned as the user value.
                    if ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds < expirytime && expirytime > 0)

                        return body.Split("|")[3];

                    return "";
                }
                return "";
            }

            catch
            {
                // Every failure returns an empty string, so it cannot be told apart from an empty
                // user field.
                return "";
            }
        }
    }

}
