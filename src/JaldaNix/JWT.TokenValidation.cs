/*
 * Sends HTTP requests and validates the encrypted tokens produced by the Create methods. Each
 * validator checks expiry and then decrypts the kid header with a shared key to recover the HMAC
 * signing key. It verifies the HS256 signature with that key, decrypts the "encrypted" body claim
 * and returns the plaintext JSON claims. IsJWTSecure selects between plain signature checking and
 * an alternate mode that also compares the embedded signingkeyhash. Failures are returned as text,
 * never thrown: "Error:" messages, the numeric codes of the UAK validator, or an empty string from
 * the HTTP helpers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Security.Claims;
using ZaldaDorASKClientLibrary.ZaldaDor;
using DeviceId;
using Hardware.Info;
using System.Net;
using System.IO;
using Jose;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;

namespace JaldaNix
{
    public partial class JWT
    {
        /// <summary>
        /// Synchronous POST that returns the response body only for status 200; a non-success
        /// status or an exception while reading the response yields an empty string.
        /// </summary>
        private static String PerformHttpWebRequestSync(String bearertoken, String httpurl, String Body, String contenttype)
        {
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(httpurl);
            // Any non-empty contenttype sends "application/json", whatever value it holds; null or
            // empty sends "application/text".
            if (contenttype == null || contenttype == "")
            { httpWebRequest.ContentType = "application/text"; }
            else
            {
                httpWebRequest.ContentType = "application/json";
            }
            httpWebRequest.Method = "POST";

            httpWebRequest.Headers.Add("Authorization", "Bearer " + bearertoken);

            // Writing the body happens before the try, so a failure to open the request stream, or
            // a null Body, throws to the caller.
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                string json = Body.ToString();

                streamWriter.Write(json);
                streamWriter.Flush();
                streamWriter.Close();

            }
            try
            {
                using var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                // Compares the enum name, so any status other than OK, such as 201, returns an
                // empty string.
                if (httpResponse.StatusCode.ToString() == "OK")
                {
                    return new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();
                }
                else
                {
                    return "";
                }


            }
            catch (Exception e)
            {
                System.Console.WriteLine("Exception Occured while performing HTTP Request" + e.Message);
                return "";
            }
        }

        
        /// <summary>
        /// Asynchronous POST over the shared static httpClient; contenttype is ignored, and an
        /// empty string stands for both failure and an empty successful body.
        /// </summary>
        private static async Task<string> PerformHttpWebRequest(String bearertoken, String httpurl, String Body, String contenttype)
        {
            try
            {
                //use HttpMessage object instead
                var request = new HttpRequestMessage(HttpMethod.Post, httpurl);

                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearertoken);

                //pass the new data
                request.Content = new StringContent(Body, Encoding.UTF8, "application/text");

                var httpResponse = await httpClient.SendAsync(request).ConfigureAwait(false);

                // Throws on any non-2xx status, which the catch turns into an empty string after
                // logging the URL.
                httpResponse.EnsureSuccessStatusCode();
                return await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

            }
            catch (Exception e)
            {
                System.Console.WriteLine("Exception Occured while performing Post HTTP Request "+ httpurl + " " + e.Message);
                return "";
            }
        }

        /// <summary>
        /// Same as PerformHttpWebRequest but with GET, still attaching Body as "application/text"
        /// content.
        /// </summary>
        private static async Task<string> PerformHttpGetRequest(String bearertoken, String httpurl, String Body, String contenttype)
        {
            try
            {
                //use HttpMessage object instead
                var request = new HttpRequestMessage(HttpMethod.Get, httpurl);

                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearertoken);

                //pass the new data
                request.Content = new StringContent(Body, Encoding.UTF8, "application/text");

                var httpResponse = await httpClient.SendAsync(request).ConfigureAwait(false);
                httpResponse.EnsureSuccessStatusCode();
                return await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

            }
            catch (Exception e)
            {
                System.Console.WriteLine("Exception Occured while performing Get HTTP Request " + httpurl + " " + e.Message);
                return "";
            }
        }

        /// <summary>
        /// Validates a token whose kid is encrypted with the issuer's shared key and whose claims
        /// are encrypted for the resource owner. Returns the decrypted claims JSON on success. "-9"
        /// means expired, "-1" means an empty resownersharedkey, and "-2" means an exception
        /// outside the inner handlers, such as an unreadable token or a failed kid decryption.
        /// </summary>
        public String ValidateTokenUsingUAK(String token, string resownersharedkey, String issuersharedkey)
        {
            using (var sha256 = SHA256.Create())
            {
                try
                {
                    // Expiry is checked before anything is decrypted, so an expired token returns
                    // "-9" even when the keys are wrong.
                    if (!IsJWTExpired(token))
                    {
                        JwtSecurityToken jwtToken = new JwtSecurityTokenHandler().ReadToken(token) as JwtSecurityToken;
                        if (resownersharedkey != "")
                        {
                            // The kid holds the random password encrypted by the token creator;
                            // decrypting it with issuersharedkey yields the HMAC key, and a blank
                            // result stops validation here.
                            String signingkey = fetchbody(HEClient.DecryptMessageUsingSharedKey(jwtToken.Header.Kid, issuersharedkey));

                            if (signingkey.Trim() == "")
                            { return "Error: Invalid Signing Key Detected. JWT Verification Failed"; }

                            bool alternateverification = false;
                            // Only the exact string "false" selects plain signature checking; any
                            // other value goes straight to the alternate mode.
                            if (this.IsJWTSecure() == "false")
                            {
                                alternateverification = false;
                            }
                            else
                            {
                                alternateverification = true;
                            }

                            String plaintext = "";
                            if (!alternateverification)
                            {
                                try
                                {
                                    // Jose checks the HS256 signature during decode. A signature
                                    // mismatch is final, but any other failure here, such as a
                                    // missing "encrypted" claim, falls through to the alternate
                                    // mode.
                                    var json = Jose.JWT.Decode(token, UTF8Encoding.UTF8.GetBytes(signingkey), JwsAlgorithm.HS256);
                                    var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                                    string cipher64text = dict.GetValueOrDefault("encrypted").ToString();
                                    plaintext = fetchbody(HEClient.DecryptMessageForUAK(cipher64text, resownersharedkey));
                                }
                                catch (Jose.IntegrityException)
                                {
                                    return "Error: JWT Verification Failed. Signature Mismatch Detected";
                                }
                                catch
                                {
                                    alternateverification = true;
                                }
                            }
                            if (alternateverification)
                            {
                                try
                                {
                                    // The alternate mode decodes again, decrypts the claims and
                                    // accepts them only if their signingkeyhash equals the hash of
                                    // the recovered signing key; every failure here, including a
                                    // signature mismatch, becomes an "Alternate Verification
                                    // Failed" message.
                                    String tokenbody = Jose.JWT.Decode(token, UTF8Encoding.UTF8.GetBytes(signingkey), JwsAlgorithm.HS256);
                                    var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(tokenbody);
                                    string cipher64text = dict.GetValueOrDefault("encrypted").ToString();
                                    plaintext = fetchbody(HEClient.DecryptMessageForUAK(cipher64text, resownersharedkey));
                                    dynamic value = JsonConvert.DeserializeObject<object>(plaintext);
                                    // The creator hashed the trimmed password, so this matches
                                    // only when the decrypted kid is that same trimmed text.
                                    if (value["signingkeyhash"].ToString().Trim() == Get512EncodedHash(signingkey).Trim())
                                    { return plaintext; } else { return "Error: JWT Alternate Verification Failed. Signature Mismatch Detected"; }
                                }
                                catch (Exception e)
                                {
                                    return "Error: JWT Alternate Verification Failed [" + e.Message + "]";
                                }
                            }
                            else
                            {
                                return plaintext;
                            }
                        }
                        else
                        { return "-1"; }

                    }
                    else
                    {
                        return "-9";
                    }
                }

                catch
                {
                    // Any other exception collapses into "-2", so callers cannot tell which step
                    // failed.
                    return "-2";
                }

            }

        }

        /// <summary>
        /// Validates tokens from the SharedKey Create methods with one shared key for both kid and
        /// claims, and returns "Error:" messages instead of numeric codes. Handles both V1 and V2
        /// payload encryption.
        /// </summary>
        public String ValidateTokenUsingSharedKey(String token, string sharedkey)
        {
            using (var sha256 = SHA256.Create())
            {
                bool isv2 = false;
                try
                {
                    if (!IsJWTExpired(token))
                    {
                        JwtSecurityToken jwtToken = new JwtSecurityTokenHandler().ReadToken(token) as JwtSecurityToken;

                        try
                        {
                            // The check is case-insensitive, so "true" or "True" also select V2;
                            // if IsJWTV2 throws, the token is treated as V1.
                            if (IsJWTV2(token).ToUpper()=="TRUE")
                            {
                                isv2 = true;
                            }
                            else
                            {
                                isv2 = false;
                            }
                        }
                        catch
                        {
                            isv2 = false;
                        }
                        if (sharedkey != "")
                        {
                            // The kid is always decrypted with the V1 method, even for V2 tokens,
                            // matching the V1 kid encryption in
                            // CreateEncryptedJWTTokenUsingSharedKeyV2.
                            String signingkey = fetchbody(HEClient.DecryptMessageUsingSharedKey(jwtToken.Header.Kid, sharedkey));

                            if (signingkey.Trim() == "")
                            { return "Error: Invalid Signing Key Detected. JWT Verification Failed"; }
                            
                            bool alternateverification = false;
                            if (this.IsJWTSecure() == "false")
                            {
                                alternateverification = false;
                            }
                            else
                            {
                                alternateverification = true;
                            }

                            String plaintext = "";
                            if (!alternateverification)
                            {
                                try
                                {
                                    var json = Jose.JWT.Decode(token, UTF8Encoding.UTF8.GetBytes(signingkey), JwsAlgorithm.HS256);
                                    var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                                    // Only the "encrypted" claim uses V2 decryption; a missing
                                    // claim makes ToString throw, which sends the plain mode to
                                    // the alternate path.
                                    if (isv2)
                                    {
                                        plaintext = fetchbody(HEClient.DecryptMessageUsingSharedKeyV2(dict.GetValueOrDefault("encrypted").ToString(), sharedkey));
                                    }
                                    else
                                    {
                                        plaintext = fetchbody(HEClient.DecryptMessageUsingSharedKey(dict.GetValueOrDefault("encrypted").ToString(), sharedkey));
                                    }
                                }
                                catch (Jose.IntegrityException)
                                {
                                    return "Error: JWT Verification Failed. Signature Mismatch Detected";
                                }
                                catch
                                {
                                    alternateverification = true;
                                }
                            }
                            if (alternateverification)
                            {
                                try
                                {
                                    String tokenbody = Jose.JWT.Decode(token, UTF8Encoding.UTF8.GetBytes(signingkey), JwsAlgorithm.HS256);
                                    var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(tokenbody);
                                    if (isv2)
                                    {
                                        plaintext = fetchbody(HEClient.DecryptMessageUsingSharedKeyV2(dict.GetValueOrDefault("encrypted").ToString(), sharedkey));
                                    }
                                    else
                                    {
                                        plaintext = fetchbody(HEClient.DecryptMessageUsingSharedKey(dict.GetValueOrDefault("encrypted").ToString(), sharedkey));
                                    }

                                    dynamic value = JsonConvert.DeserializeObject<object>(plaintext);
                                    // Success returns the decrypted claims JSON unchanged; a hash
                                    // mismatch returns an error even though the signature already
                                    // verified.
                                    if (value["signingkeyhash"].ToString().Trim() == Get512EncodedHash(signingkey).Trim())
                                    { return plaintext; } else { return "Error: JWT Alternate Verification Failed. Signature Mismatch Detected"; }
                                }
                                catch (Exception e)
                                {
                                    return "Error: JWT Alternate Verification Failed [" + e.Message + "]";
                                }
                            }
                            else
                            {
                                return plaintext;
                            }
                        }
                        else
                        { return "Error: Missing Shared Key."; }

                    }
                    else
                    {
                        return "Error: JWT Expired.";
                    }
                }

                catch(Exception e)
                {
                    // Covers failures before the mode choice, such as an unreadable token, a
                    // missing kid, or an exception thrown by kid decryption.
                    return "Error: JWT Verification Failed [" + e.Message + "]";
                }

            }

        }

        /// <summary>
        /// Same flow as the V1 path of ValidateTokenUsingSharedKey, but decrypts both the kid and
        /// the claims through InternalHEClient, and its messages ask for a new session.
        /// </summary>
        private String ValidateTokenInternal(String token, string sharedkey)
        {
            using (var sha256 = SHA256.Create())
            {
                try
                {
                    if (!IsJWTExpired(token))
                    {
                        JwtSecurityToken jwtToken = new JwtSecurityTokenHandler().ReadToken(token) as JwtSecurityToken;
                        if (sharedkey != "")
                        {
                            // Tokens from this path must have their kid encrypted by a matching
                            // InternalHEClient key; a kid encrypted through HEClient yields no
                            // usable signing key here.
                            String signingkey = fetchbody(InternalHEClient.DecryptMessageUsingSharedKey(jwtToken.Header.Kid, sharedkey));

                            if (signingkey.Trim() == "")
                            { return "Error: Invalid Signing Key Detected. JWT Verification Failed"; }

                            bool alternateverification = false;
                            if (this.IsJWTSecure() == "false")
                            {
                                alternateverification = false;
                            }
                            else
                            {
                                alternateverification = true;
                            }

                            String plaintext = "";
                            if (!alternateverification)
                            {
                                try
                                {
                                    var json = Jose.JWT.Decode(token, UTF8Encoding.UTF8.GetBytes(signingkey), JwsAlgorithm.HS256);
                                    var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                                    string cipher64text = dict.GetValueOrDefault("encrypted").ToString();
                                    plaintext = fetchbody(InternalHEClient.DecryptMessageUsingSharedKey(cipher64text, sharedkey));
                                }
                                catch (Jose.IntegrityException)
                                {
                                    return "Error: JWT Verification Failed. Try with a new session.";
                                }
                                catch
                                {
                                    alternateverification = true;
                                }
                            }
                            if (alternateverification)
                            {
                                try
                                {
                                    String tokenbody = Jose.JWT.Decode(token, UTF8Encoding.UTF8.GetBytes(signingkey), JwsAlgorithm.HS256);
                                    var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(tokenbody);
                                    string cipher64text = dict.GetValueOrDefault("encrypted").ToString();
                                    plaintext = fetchbody(InternalHEClient.DecryptMessageUsingSharedKey(cipher64text, sharedkey));
                                    dynamic value = JsonConvert.DeserializeObject<object>(plaintext);
                                    if (value["signingkeyhash"].ToString().Trim() == Get512EncodedHash(signingkey).Trim())
                                    { return plaintext; } else { return "Error: JWT Alternate Verification Failed. Try with a new session."; }
                                }
                                catch (Exception e)
                                {
                                    return "Error: JWT Alternate Verification Failed [" + e.Message + "]";
                                }
                            }
                            else
                            {
                                return plaintext;
                            }
                        }
                        else
                        { return "Error: Missing Shared Key. Try with a new session."; }

                    }
                    else
                    {
                        return "Error: JWT Expired. Try with a new session.";
                    }
                }

                catch (Exception e)
                {
                    return "Error: JWT Verification Failed [" + e.Message + "]";
                }

            }

        }

    }
}
