/*
 * Decrypts binary data sent under the current bearer token and returns it as Base64, or returns a
 * string starting with Error:. The bearer token is pipe-delimited: field 4 is decrypted with
 * bearersharedkey into JSON holding SENDER, RECEIVER and BODY, and field 0 holds a hash that is
 * recomputed here. BODY is also pipe-delimited, with a validation hash, salt, nonce, key material
 * and Unix expiry at positions 0, 1, 3, 4 and 5. The mode argument only sets the shared
 * ALEModeCount.
 */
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
            var response = string.Empty;
            // Q selects 3 and any other mode selects 5. This is instance state set before any
            // check, so it changes even when the call returns an error.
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
                var tokencontent = JsonConvert.DeserializeObject<dynamic>(HEClient.DecryptMessageUsingSharedKey(bearertoken.Split("|")[4], bearersharedkey));
                string sender = tokencontent["SENDER"].ToString().ToLower();
                string receiver = tokencontent["RECEIVER"].ToString().ToLower();
                string body = tokencontent["BODY"].ToString();
                if ((sender == "auth.tokenservice.example" || Issuer.ToLower().Trim() == receiver))
                {
                    // A non-numeric expiry leaves expirytime at 0, which the check below treats as
                    // expired.
                    string expiry = body.Split("|")[5];
                    long expirytime = 0;
                    try
                    {
                        long.TryParse(expiry, out expirytime);
                    }
                    catch
                    {
                        expirytime = 0;
                    }
                    DateTime now = DateTime.UtcNow;
                    var sinceepoch = now.Subtract(new DateTime(1970, 1, 1));
                    // The token is valid only while now is strictly earlier than the expiry. For
                    // example, expiry 1000 passes at second 999 and fails at second 1000.
                    if ((long)sinceepoch.TotalSeconds < expirytime && expirytime > 0)
                    {
                        var tokenhash = bearertoken.Split("|")[0].ToLower().Trim();
                        // Bearer field 1 picks the scheme: 1 binds the token to a code verifier,
                        // and any other value uses the BODY key material alone.
                        if (bearertoken.Split("|")[1] == "1")
                        {
                            // Decrypting encryptedcodeverifier with BODY field 4 gives a
                            // pipe-delimited value whose field 1 is the code verifier.
                            var wrappedkey = AES_Default_Decrypt(body.Split("|")[4].Trim(), encryptedcodeverifier);
                            string codeverifier = wrappedkey.Split("|")[1];
                            var validationhash = body.Split("|")[0];
                            var salt = body.Split("|")[1];
                            var nonce = body.Split("|")[3];
                            // The hash input order is validation hash, lowercased nonce,
                            // lowercased code challenge, lowercased bearer field 4, then salt. Any
                            // change in order or casing breaks the match with field 0.
                            var computedhash = Get512Hash(validationhash.Trim() + nonce.ToLower().Trim() + GenerateCodeChallenge(codeverifier).ToLower().Trim() + bearertoken.Split("|")[4].ToLower().Trim() + salt.Trim());
                            if (computedhash.ToLower() == tokenhash)
                            {
                                // The data key is the verifier, then BODY field 4, then the
                                // verifier again.
                                response = Convert.ToBase64String(AES_Fast_Decrypt(codeverifier.Trim() + body.Split("|")[4] + codeverifier.Trim(), encrypteddata));
                            }
                            else
                            {
                                response = "Error: Token Validation Failed. (-1)";
                            }
                        }
                        else
                        {
                            AES_Default_Decrypt(body.Split("|")[4].Trim(), encryptedcodeverifier);
                            var validationhash = body.Split("|")[0];
                            var salt = body.Split("|")[1];
                            var nonce = body.Split("|")[3];
                            // This is the same hash without the code challenge term, since no
                            // verifier is bound in this scheme.
                            var computedhash = Get512Hash(validationhash.Trim() + nonce.ToLower().Trim() + bearertoken.Split("|")[4].ToLower().Trim() + salt.Trim());
                            if (computedhash.ToLower() == tokenhash)
                            {
                                // Here BODY field 4 alone is the data key.
                                response = Convert.ToBase64String(AES_Default_Decrypt(body.Split("|")[4].Trim(), encrypteddata));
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
                // Malformed tokens, such as ones with too few pipe fields, end here. Because
                // Base64 text never contains a colon, callers can tell results from errors by the
                // Error: prefix.
                response = "Error: Unknown Error. ( " + ex.Message + " )";
            }
            return response;
        }



    }
}
