/*
 * Decrypts text sent under the current bearer token and returns the plaintext, or a string
 * starting with Error:. Token field 4 is opened with bearersharedkey, and both the sender and the
 * receiver must match. BODY field 5 must be a future Unix time, and token field 0 must equal a
 * hash recomputed from BODY parts. Unlike the byte-array overload, the mode switch runs inside the
 * try, and the second scheme keys the data with BODY field 4 followed by its reverse.
 */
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
                // Q gives ALEModeCount 3 and every other mode gives 5. The shared field keeps this
                // value after the call returns.
                if (mode == "Q")
                {
                    ALEModeCount = 3;
                }
                else
                {
                    ALEModeCount = 5;
                }
                // tokencontent and the values below are dynamic, so the Split calls bind at run
                // time. A missing field or index throws into the final catch.
                dynamic tokencontent = JsonConvert.DeserializeObject(HEClient.DecryptMessageUsingSharedKey(bearertoken.Split("|")[4],bearersharedkey));
                dynamic sender = tokencontent["SENDER"].ToString().ToLower();
                dynamic receiver = tokencontent["RECEIVER"].ToString().ToLower();
                dynamic body = tokencontent["BODY"].ToString();
                // Both must hold: the sender is the fixed token service, and the receiver equals
                // Issuer, lowercased and trimmed.
                if (sender == "auth.tokenservice.example" && receiver == Issuer.ToLower().Trim())
                {
                    var expiry = body.Split("|")[5];
                    long expirytime = 0;
                    try
                    {
                        long.TryParse(expiry, out expirytime);
                    }
                    catch
                    {
                        expirytime = 0;
                    }
                    var now = DateTime.UtcNow;
                    var sinceepoch = now.Subtract(
                   new DateTime(1970, 1, 1));
                    // An expiry of 0, whether sent by the server or left by a failed parse, always
                    // fails here and returns -3.
                    if ((long)sinceepoch.TotalSeconds < expirytime && expirytime>0)
                    {
                        var tokenhash = bearertoken.Split("|")[0].ToLower().Trim();
                        // Field 1 equal to 1 selects the code-verifier scheme, and any other value
                        // selects the key-only scheme.
                        if (bearertoken.Split("|")[1] == "1")
                        {
                            var wrappedkey = AES_Default_Decrypt(body.Split("|")[4].Trim(), encryptedcodeverifier);
                            string codeverifier = wrappedkey.Split("|")[1];
                            string validationhash = body.Split("|")[0];
                            string salt = body.Split("|")[1];
                            var nonce = body.Split("|")[3];
                            // The order and casing of these parts must match the way token field 0
                            // was built, or validation fails with -1.
                            var computedhash = Get512Hash(validationhash.Trim() + nonce.ToLower().Trim() + GenerateCodeChallenge(codeverifier).ToLower().Trim() + bearertoken.Split("|")[4].ToLower().Trim() + salt.Trim());
                            if (computedhash.ToLower() == tokenhash.ToLower())
                            {
                                // The key is the verifier, BODY field 4, then the verifier again;
                                // for example, v and K give vKv.
                                response = AES_Fast_Decrypt(codeverifier.Trim() + body.Split("|")[4] + codeverifier.Trim(), encrypteddata);
                            }
                            else
                            {
                                response = "Error: Token Validation Failed. (-1)";
                            }
                        }
                        else
                        {
                            var wrappedkey = AES_Default_Decrypt(body.Split("|")[4].Trim(), encryptedcodeverifier);
                            string keyheader = wrappedkey.Split("|")[0];
                            string validationhash = body.Split("|")[0];
                            string salt = body.Split("|")[1];
                            var nonce = body.Split("|")[3];
                            // The hash omits the code challenge, because this scheme carries no
                            // verifier.
                            var computedhash = Get512Hash(validationhash.Trim() + nonce.ToLower().Trim() + bearertoken.Split("|")[4].ToLower().Trim() + salt.Trim());
                            if (computedhash.ToLower() == tokenhash.ToLower())
                            {
                                // The key is BODY field 4 followed by its reverse; for example,
                                // abc gives abccba.
                                response = AES_Default_Decrypt(body.Split("|")[4].Trim() + Reverse(body.Split("|")[4].Trim()), encrypteddata);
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
                // Every exception becomes an error text that includes its message, so malformed
                // input never throws to the caller.
                response = "Error: Unknown Error. ( " + ex.Message + " )";
            }
            return response;
        }
    }
}
