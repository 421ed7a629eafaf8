/*
 * Verifies the service's JWTs locally and prints QR codes and fallback links to the console.
 * ValidateJWTSignature checks expiry, then decrypts the HMAC key carried in the header kid using
 * the caller's shared key and decrypts the payload's "encrypted" field. It then requires the
 * header alg to match the alg inside that decrypted JSON and to be one of HS256/384/512, checks a
 * hash of the header, and only then verifies the signature with Jose. ValidateUAKUsingSharedKey
 * does a fixed HS256 check using a key read from the token itself. Both return the decrypted JSON
 * on success or a string starting with "Error:", and they never throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;


using System.Xml.XPath;
using System.Xml;

using System.IO;
using System.Reflection;

using Newtonsoft.Json;
using System.IdentityModel.Tokens.Jwt;


using Jose;

using QRCoder;
using System.Security.AccessControl;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace JaldaNix
{
    public partial class JWT
    {
        #region Validate JWT - Validate JWT Token Locally
        /// <summary>
        /// Validate ZaldaDor JWT Using Shared Key
        /// </summary>
        /// <param name="token"></param>
        /// <param name="sharedkey"></param>
        /// <returns></returns>
        public string ValidateJWTSignature(string token, string sharedkey)
        {

            // Expiry is checked before any key or payload work, so an expired token never reaches
            // decryption.
            if (IsJWTExpired(token))
            {
                return "Error: JWT Expired.";
            }
            if (string.IsNullOrEmpty(sharedkey))
            {
                return "Error: Missing Shared Key.";
            }
            try
            {
                // ReadToken parses without checking the signature. For a token that is not a JWS
                // the cast gives null, and reading Header then throws into the outer catch.
                JwtSecurityToken jwttoken = (new JwtSecurityTokenHandler()).ReadToken(token) as JwtSecurityToken;

                bool isv2 = false;
                try
                {
                    // Case-insensitive "TRUE" selects the V2 decryption below. Any exception falls
                    // back to V1.
                    isv2 = IsJWTV2(token).Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    isv2 = false;
                }

                // The kid header carries the HMAC signing key in encrypted form. A kid that
                // decrypts to blank ends verification here.
                string privatekey = fetchbody(HEClient.DecryptMessageUsingSharedKey(jwttoken.Header.Kid, sharedkey));

                if (string.IsNullOrWhiteSpace(privatekey))
                {
                    return "Error: Invalid Signing Key Detected. JWT Verification Failed";
                }

                // A missing alg header becomes "", which can never equal the non-empty payload alg
                // required later.
                String TheAlgorithmUsed = jwttoken.Header.Alg?.ToUpper() ?? "";
                string decryptedtoken = "";
                string AlgorithmInEncryptedPayload = "";
                JwsAlgorithm jwsalgorithm;

                try
                {
                    // Extract and decode JWT payload Base64URL sent by ZaldaDor Server
                    string base64payload = token.Split('.')[1].Replace("_", "/").Replace("-", "+");
                    // Restores base64 padding: a length that is 2 mod 4 gets "==", 3 mod 4 gets
                    // "=", and 0 gets nothing. A length that is 1 mod 4 gets "===", which
                    // FromBase64String rejects, so the catch below reports it.
                    string padding = new string('=', (4 - base64payload.Length % 4) % 4);
                    string paddedpayload = base64payload + padding;
                    string jsonString = Encoding.UTF8.GetString(Convert.FromBase64String(paddedpayload));

                    // Deserialize to access encrypted datat
                    Dictionary<string, object> payload = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonString);

                    // Get Encrypted Data and Decrypt It
                    string encryptedtokenZaldaDor = payload.GetValueOrDefault("encrypted")?.ToString();
                    if (string.IsNullOrEmpty(encryptedtokenZaldaDor))
                    {
                        return "Error: JWT Verification Failed. Missing encrypted data in payload.";
                    }

                    // V2 tokens use DecryptMessageUsingSharedKeyV2 and all others use the V1 call.
                    // Both results pass through fetchbody.
                    decryptedtoken = isv2 ?
                        fetchbody(HEClient.DecryptMessageUsingSharedKeyV2(encryptedtokenZaldaDor, sharedkey)) :
                        fetchbody(HEClient.DecryptMessageUsingSharedKey(encryptedtokenZaldaDor, sharedkey));

                    if (string.IsNullOrEmpty(decryptedtoken))
                    {
                        return "Error: Failed to decrypt payload data.";
                    }

                    Dictionary<string, object> b64payload = JsonConvert.DeserializeObject<Dictionary<string, object>>(decryptedtoken);

                    // The decrypted JSON carries its own alg. It is uppercased, so the
                    // case-sensitive allow-list test below still matches.
                    AlgorithmInEncryptedPayload = b64payload.GetValueOrDefault("alg")?.ToString()?.ToUpper();

                    if (string.IsNullOrEmpty(AlgorithmInEncryptedPayload))
                    {
                        return "Error: JWT Verification Failed. Missing algorithm in encrypted payload.";
                    }

                    // *** MOST IMPORTANT SECURITY CHECK ***
                    if (!TheAlgorithmUsed.Equals(AlgorithmInEncryptedPayload, StringComparison.OrdinalIgnoreCase))
                    {
                        return $"Error: Algorithm mismatch between header ({TheAlgorithmUsed}) and payload ({AlgorithmInEncryptedPayload}). Token has been tampered with.";
                    }

                    // Strictly enforce only known-safe algorithms
                    var allowedAlgorithms = new[] { "HS256", "HS384", "HS512" };
                    // Only HMAC algorithms pass. Everything else is refused before any signature
                    // work.
                    if (!allowedAlgorithms.Contains(AlgorithmInEncryptedPayload))
                    {
                        return $"Error: Unsupported algorithm ({AlgorithmInEncryptedPayload}). Only HS256, HS384, HS512 are allowed.";
                    }

                    // Validate Header Hash
                    if (!ValidateHeaderHash(decryptedtoken, jwttoken))
                    {
                        return "Error: JWT Header Verification Failed. Token has been tampered with.";
                    }

                    // The allow-list already limits the values, but the returning default keeps
                    // jwsalgorithm definitely assigned for the decode below.
                    switch (AlgorithmInEncryptedPayload)
                    {
                        case "HS256":
                            jwsalgorithm = JwsAlgorithm.HS256;
                            break;
                        case "HS384":
                            jwsalgorithm = JwsAlgorithm.HS384;
                            break;
                        case "HS512":
                            jwsalgorithm = JwsAlgorithm.HS512;
                            break;
                        default:
                            return $"Error: Algorithm conversion failed for: {AlgorithmInEncryptedPayload}";
                    }

                    // If we reach here, all security checks passed
                }
                catch (Exception exp)
                {
                    // Catches base64 and JSON errors from the payload steps above.
                    return $"Error: Failed to extract and validate payload [{exp.Message}]";
                }

                // MOST IMPORTANT VERIFICATION - USING THE DECRYPTED EXPECTED ALGORITHM
                // This ensures that TheAlgorithmUsed is always the same as the ALG in the Encrypted AES Payload

                try
                {

                    // This will throw exception if signature is invalid
                    string payloadJson = Jose.JWT.Decode(token, Encoding.UTF8.GetBytes(privatekey), jwsalgorithm);

                    // Parse and verify we have encrypted data
                    Dictionary<string, object> result = JsonConvert.DeserializeObject<Dictionary<string, object>>(payloadJson);
                    // Even with a valid signature, the decoded payload must still carry a
                    // non-empty "encrypted" value.
                    if (string.IsNullOrEmpty(result.GetValueOrDefault("encrypted")?.ToString()))
                    {
                        return "Error: JWT Signature Verification Failed. Missing encrypted data after verification.";
                    }

                    // Check Signature of the Base64URL of the Decrypted Payload Locally - Not Mandatory but extra step for JWT Validation to ensure ZaldaDor Server sent it
                    if (IsJWTSecure().Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        // Extra check, run only when IsJWTSecure() equals "true" ignoring case.
                        // The signingkeyhash inside the decrypted JSON must equal
                        // Get512EncodedHash of the decrypted signing key.
                        dynamic payloadEncrypted = JsonConvert.DeserializeObject<dynamic>(decryptedtoken);
                        string signingkeyhashSent = payloadEncrypted["signingkeyhash"]?.ToString()?.Trim();

                        string signingkeyhashCalulated = Get512EncodedHash(privatekey);

                        if (signingkeyhashCalulated != signingkeyhashSent)
                        {
                            return "Error: JWT Signature Key Verification Failed. Signature mismatch detected.";
                        }
                    }

                    // Returns the decrypted inner JSON rather than the signed outer payload.
                    return decryptedtoken;

                }
                catch (Exception exp)
                {
                    // Jose throws here when the signature does not verify for the chosen
                    // algorithm.
                    return $"Error: JWT Signature Verification Failed [{exp.Message}]";
                }

            }
            catch (Exception exp)
            {
                return $"Error: JWT Verification Failed [{exp.Message}]";
            }
        }
        /// <summary>
        /// Validate Header Hash in ZaldaDor JWTs
        /// </summary>
        /// <param name="decryptedtoken"></param>
        /// <param name="hexa8jwt"></param>
        /// <returns></returns>
        private bool ValidateHeaderHash(string decryptedtoken, JwtSecurityToken hexa8jwt)
        {
            // Takes every header entry except alg, sorts them by key, serializes them as compact
            // JSON and compares Get512EncodedHash of that string with headerhash. A header {alg,
            // kid, typ} is hashed as {"kid":…,"typ":…}.
            try
            {
                dynamic payloadEncrypted = JsonConvert.DeserializeObject<dynamic>(decryptedtoken);

                // Tokens without a headerhash field pass this check.
                if (payloadEncrypted["headerhash"] == null)
                {
                    return true; // Skip if old JWT
                }

                string hdrhashSent = payloadEncrypted["headerhash"]?.ToString();

                string hdrhashCalculated = Get512EncodedHash(JsonConvert.SerializeObject(hexa8jwt.Header
                                .Where(kvp => kvp.Key != "alg")
                                .OrderBy(kvp => kvp.Key)
                                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value), Newtonsoft.Json.Formatting.None));

                if (hdrhashCalculated != hdrhashSent)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                // Any parse or hashing error counts as a mismatch.
                return false;
            }
        }
        #endregion

        #region Validate UAK - Validate UAK JWT Token Locally
        /// <summary>
        /// Validate ZaldaDor JWT Using Shared key
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public string ValidateUAKUsingSharedKey(string token)
        {
            // The key that decrypts kid is read from the token being checked, and the signature is
            // always checked as HS256.
            using (SHA256 sha256Hash = SHA256.Create())
            {
                try
                {
                    if (!IsJWTExpired(token))
                    {
                        JwtSecurityToken jwttoken = (new JwtSecurityTokenHandler()).ReadToken(token) as JwtSecurityToken;

                        string privatekey = GetUserAuthSharedkeyFromJWT(token);

                        if (privatekey != "")
                        {
                            string sharedkey = fetchbody(HEClient.DecryptMessageUsingSharedKey(jwttoken.Header.Kid, privatekey));

                            // A kid that decrypts to blank or whitespace is refused before any
                            // signature check.
                            if (sharedkey.Trim() == "")
                            {
                                return "Error: Invalid Signing Key Detected. JWT Verification Failed";
                            }

                            bool alternateverification = false;
                            // Only the exact lowercase "false" selects the plain path. Any other
                            // value goes straight to the alternate path, which also checks
                            // signingkeyhash.
                            if (IsJWTSecure() == "false")
                            {
                                alternateverification = false;
                            }
                            else
                            {
                                alternateverification = true;
                            }

                            string decryptedtoken = "";

                            if (!alternateverification)
                            {
                                try
                                {
                                    // A bad signature, a missing "encrypted" value or a decryption
                                    // error here is not returned. The method retries on the
                                    // alternate path.
                                    Dictionary<string, object> payload = JsonConvert.DeserializeObject<Dictionary<string, object>>(Jose.JWT.Decode(token, Encoding.UTF8.GetBytes(sharedkey), JwsAlgorithm.HS256));

                                    decryptedtoken = fetchbody(HEClient.DecryptMessageUsingSharedKey(payload.GetValueOrDefault("encrypted").ToString(), privatekey));

                                }
                                catch
                                {
                                    alternateverification = true;
                                }
                            }

                            // Alternate Verification

                            if (alternateverification)
                            {
                                try
                                {
                                    string jsonString = Jose.JWT.Decode(token, Encoding.UTF8.GetBytes(sharedkey), JwsAlgorithm.HS256);

                                    Dictionary<string, object> payload = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonString);

                                    string encryptedpayload = payload.GetValueOrDefault("encrypted").ToString();

                                    decryptedtoken = fetchbody(HEClient.DecryptMessageUsingSharedKey(encryptedpayload, privatekey));

                                    dynamic payloadobj = JsonConvert.DeserializeObject(decryptedtoken);
                                    dynamic signingkeyhash = payloadobj["signingkeyhash"];

                                    string computedhash = Get512EncodedHash(sharedkey);

                                    // A missing signingkeyhash is a null dynamic, so calling
                                    // ToString throws and the catch returns the
                                    // alternate-verification error.
                                    if (signingkeyhash.ToString().Trim() != computedhash.Trim())
                                    {
                                        return "Error: JWT Alternate Verification Failed. Signature Mismatch Detected";
                                    }

                                    return decryptedtoken;

                                }
                                catch(Exception exp)
                                {
                                    return $"Error: JWT Alternate Verification Failed [{exp.Message}]";
                                }
                            }
                            else
                            {
                                // The plain path returns the decrypted JSON without the key-hash
                                // comparison.
                                return decryptedtoken;
                            }
                        }
                        else
                        {
                            return "Error: Missing Shared Key.";
                        }
                    }
                    else
                    {
                        // An expired token returns before the token is parsed.
                        return "Error: JWT Expired.";
                    }
                }
                catch (Exception exp)
                {
                    return $"Error: JWT Verification Failed [{exp.Message}]";
                }
            }
        }
        #endregion

        /// <summary>
        /// Display QR Code in Dos Window
        /// </summary>
        /// <param name="message"></param>
        /// <param name="QRData"></param>
        public static void DisplayQRCodeImage(string message, string QRData)
        {
            try
            {
                // Renders the data at error-correction level L as text. Each dark module is two
                // full-block characters and each light module two spaces, with quiet zones and
                // "\n" line ends.
                string qrcodetext = new AsciiQRCode(new QRCodeGenerator().CreateQrCode(QRData, QRCodeGenerator.ECCLevel.L, false, false, QRCodeGenerator.EciMode.Default, -1)).GetGraphic(1, "██", "  ", true, "\n");

                Console.ResetColor();
                Console.ForegroundColor = ConsoleColor.White;
                // The message prints white on blue, the code black on blue, and the console is
                // then reset to white on black. Any exception is swallowed, so the caller gets no
                // signal of failure.
                Console.BackgroundColor = ConsoleColor.Blue;


                Console.WriteLine("");
                Console.WriteLine(message);
                Console.WriteLine("");

                Console.ResetColor();
                Console.ForegroundColor = ConsoleColor.Black;
                Console.BackgroundColor = ConsoleColor.Blue;
                // Sets the output encoding before writing the block characters and leaves it set
                // afterwards.
                Console.OutputEncoding = System.Text.Encoding.Default;

                Console.WriteLine(qrcodetext);

                Console.ResetColor();
                Console.ForegroundColor = ConsoleColor.White;
                Console.BackgroundColor = ConsoleColor.Black;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Display QR Code As URL to be Seen on TVs
        /// </summary>
        /// <param name="QRData"></param>
        public static void DisplayQRCodeLink(string IdentityToken, string Code, string QRData)
        {
            // Prints only for the two identity names shown, compared after trimming and
            // uppercasing. Other values print nothing.
            if (IdentityToken.Trim().ToUpper() == "EMAIL IDENTITY" || IdentityToken.Trim().ToUpper() == "RESOURCE IDENTITY")
            {
                Console.WriteLine("");
                Console.WriteLine("If you are having Trouble scanning the the above QR Code, alternatively you can paste the below URL in any browser and scan the QR Code usign ZaldaDor " + IdentityToken + " Token to reveal the Secret Code");
                Console.WriteLine("");
                // Joins Code and QRData with '|' in a link to a public QR-image service. QRData is
                // escaped but Code is inserted as given.
                Console.WriteLine("https://api.qrserver.com/v1/create-qr-code/?size=450x450&data=" + Code + "|" + Uri.EscapeDataString(QRData));
                Console.WriteLine("");
            }

        }

        /// <summary>
        /// When QR Code Fails To Reveal The Code Inside of Browser
        /// </summary>
        /// <param name="url"></param>
        public static void DisplayAlternateQRCodeVerificationLink(string url)
        {
            // Prints the given url between blank lines, unchanged.
            Console.WriteLine("");
            Console.WriteLine("Visit This URL Using Your Mobile To Get Your Secret Code " + url);
            Console.WriteLine("");
        }
    }
}
