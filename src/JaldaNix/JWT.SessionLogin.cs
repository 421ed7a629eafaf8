/*
 * Verifies a stored session token, picks login captchas, clears session state and supplies the AES
 * and code-challenge helpers used by the partial JWT class. InitiateZaldaDorSessionLogin runs
 * first on a non-empty sessiontoken: it sets both credential sets, checks the token's payload and
 * fills selectedcaptcha, which FetchNewCaptcha later returns. The verify methods check
 * sessiontoken against the shared key read from that same token, store the caller's captcha text
 * in secretcode, and ask the authorization server for a dynamic user id. They then turn the reply
 * into "Ok" or an "Error:" string. LockSession and LogoutSession reset the shared fields those
 * calls fill. The AES helpers derive key and IV with PBKDF2 from a password alone, so encrypting
 * and decrypting only need the same password.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using Newtonsoft.Json;
using System.Data;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using ZaldaDorASKClientLibrary.ZaldaDor;
using Jose;
using System.Security.Cryptography.Pkcs;
using System.Reflection;
using System.Threading;



namespace JaldaNix
{
    public partial class JWT
    {
        /// <summary>
        /// Gets its result from three steps: validate sessiontoken, parse the payload, then judge
        /// the server's user-id reply. It has the same body as VerifySession(string). Any exception
        /// that escapes the inner try, such as from token validation or the server call, gives the
        /// generic "Unable to verify" message.
        /// </summary>
        public async Task<string> VerifyLoginOnline2(string captchavalue)
        {
            try
            {
                // The shared key comes out of the same token it validates, so nothing outside
                // sessiontoken is needed.
                string sessionpayload = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
                dynamic sessiondata = null;

                try
                {
                    sessiondata = JsonConvert.DeserializeObject(sessionpayload);
                    // If the payload is not JSON, deserializing throws and the method reports an
                    // invalid session. The email value is read but not used afterwards.
                    string useremail = sessiondata["useremail"];
                    // secretcode is a shared field. It is set before the server call and is not
                    // cleared on failure.
                    secretcode = captchavalue;
                }
                catch
                {
                    return "Error: Invalid Session. Use a different session.";
                }

                // dynamicuserid holds the raw reply even when the login fails.
                dynamicuserid = await FetchDynamicUSERIDFromAuthzServer2();

                // Only replies longer than 100 characters can succeed, and only if they contain no
                // "Error" and lack the "eyJhb" prefix. A 150-character reply with neither gives
                // "Ok". A 40-character reply is always an error.
                if (dynamicuserid.Length > 100)
                {
                    if (dynamicuserid.Contains("Error") || dynamicuserid.StartsWith("eyJhb"))
                    {
                        // The whole server reply is put inside the brackets of the returned
                        // message.
                        return "Error: Login Failed. Try again [" + dynamicuserid + "]";
                    }
                    else
                    {
                        return "Ok";
                    }

                }
                else
                {
                    return "Error: Login Failed. Try again [" + dynamicuserid + "]";
                }



            }
            catch
            {
                return "Error: Unable to verify your Login. Try again";
            }
        }

        /// <summary>
        /// Same steps and results as VerifyLoginOnline2, with captchavalue kept in secretcode for
        /// the server call.
        /// </summary>
        public async Task<string> VerifySession(string captchavalue)
        {
            try
            {
                string sessionpayload = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
                dynamic sessiondata = null;

                try
                {
                    sessiondata = JsonConvert.DeserializeObject(sessionpayload);
                    string useremail = sessiondata["useremail"];
                    secretcode = captchavalue;
                }
                catch
                {
                    return "Error: Invalid Session. Use a different session.";
                }

                dynamicuserid = await FetchDynamicUSERIDFromAuthzServer2();

                if (dynamicuserid.Length > 100)
                {
                    if (dynamicuserid.Contains("Error") || dynamicuserid.StartsWith("eyJhb"))
                    {
                        return "Error: Login Failed. Try again [" + dynamicuserid + "]";
                    }
                    else
                    {
                        return "Ok";
                    }

                }
                else
                {
                    return "Error: Login Failed. Try again [" + dynamicuserid + "]";
                }
            }
            catch
            {
                return "Error: Unable to verify your Login. Try again";
            }
        }

        /// <summary>
        /// Clears only the fetched user id and keeps the credentials, captcha state and
        /// sessiontoken. A later VerifySession call fetches a new id.
        /// </summary>
        public bool LockSession()
        {
            dynamicuserid = "";
            return true;
        }
        /// <summary>
        /// Blanks the user id, both credential sets and the captcha state. sessiontoken is left
        /// untouched.
        /// </summary>
        public bool LogoutSession()
        {
            dynamicuserid = "";
            SetZaldaDorCredentials("", "", "", "");
            SetZaldaDor2Credentials("", "", "");
            selectedcaptcha = "";
            captchacode = "";
            return true;
        }


        /// <summary>
        /// Same as the captcha overload, except that secretcode is emptied rather than set.
        /// </summary>
        public async Task<string> VerifySession()
        {

            try
            {
                string sessionpayload = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
                dynamic sessiondata = null;

                try
                {
                    sessiondata = JsonConvert.DeserializeObject(sessionpayload);
                    string useremail = sessiondata["useremail"];
                    secretcode = "";
                }
                catch
                {
                    return "Error: Invalid Session. Use a different session.";
                }

                dynamicuserid = await FetchDynamicUSERIDFromAuthzServer2();

                if (dynamicuserid.Length > 100)
                {
                    if (dynamicuserid.Contains("Error") || dynamicuserid.StartsWith("eyJhb"))
                    {
                        return "Error: Login Failed. Try again [" + dynamicuserid + "]";
                    }
                    else
                    {
                        return "Ok";
                    }

                }
                else
                {
                    return "Error: Login Failed. Try again [" + dynamicuserid + "]";
                }
            }
            catch
            {
                return "Error: Unable to verify your Login. Try again";
            }

        }

        /// <summary>
        /// Makes no server call. "Ok" only means the token validated and its payload parsed as
        /// JSON. captchavalue is not read.
        /// </summary>
        public string VerifyLoginOffline(string captchavalue)
        {
            try
            {
                string sessionpayload = ValidateTokenInternal(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
                dynamic sessiondata = null;

                try
                {
                    sessiondata = JsonConvert.DeserializeObject(sessionpayload);
                    string useremail = sessiondata["useremail"];

                    return "Ok";
                }
                catch
                {
                    // Each failure path blocks the calling thread for a random 0 to 3999 ms before
                    // returning.
                    Thread.Sleep(new Random().Next(4000));
                    return "Error: Invalid Session. Use a different session.";
                }

            }
            catch
            {
                Thread.Sleep(new Random().Next(4000));
                return "Error: Unable to verify your Login. Try again";
            }
        }

        /// <summary>
        /// Builds the PBKDF2 password from captcha, Reverse(email) and Reverse(captcha), uses the
        /// ASCII email as salt and a fixed iteration count, then runs AES-256-CBC. It has no
        /// try/catch, so bad base64 or a wrong key throws to the caller.
        /// </summary>
        private string AES_Decrypt(string encryptedata, string captcha, string email)
        {
            string decryptPas = captcha + Reverse(email) + Reverse(captcha);
            byte[] decryptedBytes = null;
            // ASCII turns non-ASCII characters into '?'. Rfc2898DeriveBytes throws when the salt
            // is under 8 bytes, so an email shorter than 8 characters fails.
            byte[] decryptsalt = Encoding.ASCII.GetBytes(email);
            byte[] encryptedBytes = Convert.FromBase64String(encryptedata);
            using (MemoryStream ms = new MemoryStream())
            {
                using (RijndaelManaged AES = new RijndaelManaged())
                {
                    AES.KeySize = 256;
                    AES.BlockSize = 128;
                    Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(decryptPas, decryptsalt, 16861);
                    // The key takes the first 32 derived bytes and the IV the next 16. Swapping
                    // these two lines changes both values and breaks decryption of existing data.
                    AES.Key = key.GetBytes(AES.KeySize / 8);
                    AES.IV = key.GetBytes(AES.BlockSize / 8);
                    AES.Mode = CipherMode.CBC;
                    using (var cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(encryptedBytes, 0, encryptedBytes.Length);
                        // Closing flushes the final block and strips the padding, which is where a
                        // wrong key usually throws. ms.ToArray still works after the CryptoStream
                        // has closed ms.
                        cs.Close();
                    }
                    decryptedBytes = ms.ToArray();
                }
            }
            return Encoding.UTF8.GetString(decryptedBytes);
        }

        /// <summary>
        /// Returns 32 bytes from the cryptographic RNG. A new provider is created and disposed on
        /// every call.
        /// </summary>
        private byte[] GenerateSalt()
        {
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                var salt = new byte[32];
                rngCsp.GetBytes(salt);
                return salt;
            }
        }

        /// <summary>
        /// The iteration count is the first three hex digits of the password's UTF-8 bytes, so it
        /// lies between 0 and 4095. The salt is the UTF-8 bytes of password + Reverse(password).
        /// Key and IV are derived with PBKDF2-SHA512 and the data is encrypted with AES-256-CBC and
        /// returned as base64.
        /// </summary>
        private string AES_Fast_Encrypt(string password, string Data)
        {
            try
            {
                // Worked example: the password "Ab" has the bytes 41 62, which give the hex "4162"
                // and the prefix "416". A one-byte password gives only two hex digits, so
                // Substring throws and the method returns "".
                string keyhex = BitConverter.ToString(Encoding.UTF8.GetBytes(password)).Replace("-", "").Substring(0, 3);
                // Convert.ToInt32 with base 16 accepts the "0x" prefix, so "416" gives 1046
                // iterations. A zero count makes the PBKDF2 constructor throw, which also ends in
                // "".
                int iterations = Convert.ToInt32("0x" + keyhex.Trim(), 16);
                byte[] iv = Encoding.UTF8.GetBytes(password + Reverse(password));
                byte[] plainbytes = Encoding.UTF8.GetBytes(Data);
                byte[] cipherbytes = null;

                using (MemoryStream ms = new MemoryStream())
                {
                    using (RijndaelManaged AES = new RijndaelManaged())
                    {
                        AES.KeySize = 256;
                        AES.BlockSize = 128;

                        // The salt must be at least 8 bytes long or the constructor throws. The
                        // key takes the first 32 derived bytes and the IV the next 16, and that
                        // order must match the decrypt methods.
                        Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), iv, iterations, System.Security.Cryptography.HashAlgorithmName.SHA512);

                        AES.Key = key.GetBytes(AES.KeySize / 8);
                        AES.IV = key.GetBytes(AES.BlockSize / 8);

                        AES.Mode = CipherMode.CBC;

                        using (var cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(plainbytes, 0, plainbytes.Length);
                            // Closing writes the final padded block. Even empty data encrypts to
                            // 16 bytes, so a non-empty result always means success.
                            cs.Close();
                        }
                        cipherbytes = ms.ToArray();
                    }
                }
                return Convert.ToBase64String(cipherbytes);
            }
            catch
            {
                // "" is the only failure signal, because any successful encryption gives non-empty
                // base64.
                return "";
            }
        }

        /// <summary>
        /// Byte-array form of the string overload, with the same key derivation. An empty array
        /// signals failure.
        /// </summary>
        private byte[] AES_Fast_Encrypt(string password, byte[] databytes)
        {
            try
            {
                string keyhex = BitConverter.ToString(Encoding.UTF8.GetBytes(password)).Replace("-", "").Substring(0, 3);
                int iterations = Convert.ToInt32("0x" + keyhex.Trim(), 16);
                byte[] iv = Encoding.UTF8.GetBytes(password + Reverse(password));
                byte[] cipherbytes = null;

                using (MemoryStream ms = new MemoryStream())
                {
                    using (RijndaelManaged AES = new RijndaelManaged())
                    {
                        AES.KeySize = 256;
                        AES.BlockSize = 128;

                        Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), iv, iterations, System.Security.Cryptography.HashAlgorithmName.SHA512);

                        AES.Key = key.GetBytes(AES.KeySize / 8);
                        AES.IV = key.GetBytes(AES.BlockSize / 8);

                        AES.Mode = CipherMode.CBC;

                        using (var cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(databytes, 0, databytes.Length);
                            cs.Close();
                        }
                        cipherbytes = ms.ToArray();
                    }
                }
                return cipherbytes;
            }
            catch
            {
                return new byte[] { };
            }
        }

        /// <summary>
        /// Reverses AES_Fast_Encrypt using the same iteration prefix, salt and derived key then IV.
        /// The string-password PBKDF2 constructor encodes the password as UTF-8, so it yields the
        /// same bytes as the byte-array form used to encrypt.
        /// </summary>
        private string AES_Fast_Decrypt(string password, string encrypteddata)
        {
            try
            {
                string keyhex = BitConverter.ToString(Encoding.UTF8.GetBytes(password)).Replace("-", "").Substring(0, 3);
                int iterations = Convert.ToInt32("0x" + keyhex.Trim(), 16);

                byte[] decipherbytes = null;

                byte[] iv = Encoding.UTF8.GetBytes(password + Reverse(password));
                byte[] encryptedBytes = Convert.FromBase64String(encrypteddata);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (RijndaelManaged AES = new RijndaelManaged())
                    {
                        AES.KeySize = 256;
                        AES.BlockSize = 128;

                        Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, iv, iterations, System.Security.Cryptography.HashAlgorithmName.SHA512);

                        AES.Key = key.GetBytes(AES.KeySize / 8);
                        AES.IV = key.GetBytes(AES.BlockSize / 8);

                        AES.Mode = CipherMode.CBC;

                        using (var cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(encryptedBytes, 0, encryptedBytes.Length);
                            cs.Close();
                        }
                        decipherbytes = ms.ToArray();
                    }
                }
                return Encoding.UTF8.GetString(decipherbytes);
            }
            catch
            {
                // Bad base64, a wrong password or a padding failure all end here as "".
                return "";
            }
        }

        /// <summary>
        /// Byte-array form of AES_Fast_Decrypt. Input from AES_Fast_Encrypt(string, byte[]) comes
        /// back as the original bytes, and failure gives an empty array.
        /// </summary>
        private byte[] AES_Fast_Decrypt(string password, byte[] encrypteddata)
        {
            try
            {
                string keyhex = BitConverter.ToString(Encoding.UTF8.GetBytes(password)).Replace("-", "").Substring(0, 3);
                int iterations = Convert.ToInt32("0x" + keyhex.Trim(), 16);

                byte[] decipherbytes = null;

                byte[] iv = Encoding.UTF8.GetBytes(password + Reverse(password));

                using (MemoryStream ms = new MemoryStream())
                {
                    using (RijndaelManaged AES = new RijndaelManaged())
                    {
                        AES.KeySize = 256;
                        AES.BlockSize = 128;

                        Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, iv, iterations, System.Security.Cryptography.HashAlgorithmName.SHA512);

                        AES.Key = key.GetBytes(AES.KeySize / 8);
                        AES.IV = key.GetBytes(AES.BlockSize / 8);

                        AES.Mode = CipherMode.CBC;

                        using (var cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(encrypteddata, 0, encrypteddata.Length);
                            cs.Close();
                        }
                        decipherbytes = ms.ToArray();
                    }
                }
                return decipherbytes;
            }
            catch
            {
                return new byte[] { };
            }
        }

        /// <summary>
        /// Works like AES_Fast_Encrypt, except that the iteration prefix is ALEModeCount hex digits
        /// long. Data must be decrypted with the same ALEModeCount.
        /// </summary>
        public string AES_Default_Encrypt(string password, string Data)
        {
            try
            {
                // If ALEModeCount is larger than twice the password's byte length, Substring
                // throws and the method returns "". A prefix that parses to a non-positive count
                // fails the same way.
                string keyhex = BitConverter.ToString(Encoding.UTF8.GetBytes(password)).Replace("-", "").Substring(0, ALEModeCount);
                int iterations = Convert.ToInt32("0x" + keyhex.Trim(), 16);
                byte[] iv = Encoding.UTF8.GetBytes(password + Reverse(password));
                byte[] plainbytes = Encoding.UTF8.GetBytes(Data);
                byte[] cipherbytes = null;

                using (MemoryStream ms = new MemoryStream())
                {
                    using (RijndaelManaged AES = new RijndaelManaged())
                    {
                        AES.KeySize = 256;
                        AES.BlockSize = 128;

                        Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), iv, iterations, System.Security.Cryptography.HashAlgorithmName.SHA512);

                        AES.Key = key.GetBytes(AES.KeySize / 8);
                        AES.IV = key.GetBytes(AES.BlockSize / 8);

                        AES.Mode = CipherMode.CBC;

                        using (var cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(plainbytes, 0, plainbytes.Length);
                            cs.Close();
                        }
                        cipherbytes = ms.ToArray();
                    }
                }
                return Convert.ToBase64String(cipherbytes);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Byte-array form of AES_Default_Encrypt. It returns an empty array on any failure.
        /// </summary>
        public byte[] AES_Default_Encrypt(string password, byte[] databytes)
        {
            try
            {
                string keyhex = BitConverter.ToString(Encoding.UTF8.GetBytes(password)).Replace("-", "").Substring(0, ALEModeCount);
                int iterations = Convert.ToInt32("0x" + keyhex.Trim(), 16);
                byte[] iv = Encoding.UTF8.GetBytes(password + Reverse(password));
                byte[] cipherbytes = null;

                using (MemoryStream ms = new MemoryStream())
                {
                    using (RijndaelManaged AES = new RijndaelManaged())
                    {
                        AES.KeySize = 256;
                        AES.BlockSize = 128;

                        Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), iv, iterations, System.Security.Cryptography.HashAlgorithmName.SHA512);

                        AES.Key = key.GetBytes(AES.KeySize / 8);
                        AES.IV = key.GetBytes(AES.BlockSize / 8);

                        AES.Mode = CipherMode.CBC;

                        using (var cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(databytes, 0, databytes.Length);
                            cs.Close();
                        }
                        cipherbytes = ms.ToArray();
                    }
                }
                return cipherbytes;
            }
            catch
            {
                return new byte[] { };
            }
        }

        /// <summary>
        /// Inverse of AES_Default_Encrypt(string, string), with the same ALEModeCount-based
        /// iteration count, salt and key-then-IV order. It returns "" on any failure.
        /// </summary>
        public string AES_Default_Decrypt(string password, string encrypteddata)
        {
            try
            {
                string keyhex = BitConverter.ToString(Encoding.UTF8.GetBytes(password)).Replace("-", "").Substring(0, ALEModeCount);
                int iterations = Convert.ToInt32("0x" + keyhex.Trim(), 16);

                byte[] decipherbytes = null;

                byte[] iv = Encoding.UTF8.GetBytes(password + Reverse(password));
                byte[] encryptedBytes = Convert.FromBase64String(encrypteddata);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (RijndaelManaged AES = new RijndaelManaged())
                    {
                        AES.KeySize = 256;
                        AES.BlockSize = 128;

                        Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, iv, iterations, System.Security.Cryptography.HashAlgorithmName.SHA512);

                        AES.Key = key.GetBytes(AES.KeySize / 8);
                        AES.IV = key.GetBytes(AES.BlockSize / 8);

                        AES.Mode = CipherMode.CBC;

                        using (var cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(encryptedBytes, 0, encryptedBytes.Length);
                            cs.Close();
                        }
                        decipherbytes = ms.ToArray();
                    }
                }
                return Encoding.UTF8.GetString(decipherbytes);
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Inverse of the byte-array AES_Default_Encrypt. It returns an empty array on any failure.
        /// </summary>
        public byte[] AES_Default_Decrypt(string password, byte[] encrypteddata)
        {
            try
            {
                string keyhex = BitConverter.ToString(Encoding.UTF8.GetBytes(password)).Replace("-", "").Substring(0, ALEModeCount);
                int iterations = Convert.ToInt32("0x" + keyhex.Trim(), 16);

                byte[] decipherbytes = null;

                byte[] iv = Encoding.UTF8.GetBytes(password + Reverse(password));

                using (MemoryStream ms = new MemoryStream())
                {
                    using (RijndaelManaged AES = new RijndaelManaged())
                    {
                        AES.KeySize = 256;
                        AES.BlockSize = 128;

                        Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, iv, iterations, System.Security.Cryptography.HashAlgorithmName.SHA512);

                        AES.Key = key.GetBytes(AES.KeySize / 8);
                        AES.IV = key.GetBytes(AES.BlockSize / 8);

                        AES.Mode = CipherMode.CBC;

                        using (var cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(encrypteddata, 0, encrypteddata.Length);
                            cs.Close();
                        }
                        decipherbytes = ms.ToArray();
                    }
                }
                return decipherbytes;
            }
            catch
            {
                return new byte[] { };
            }
        }

        /// <summary>
        /// Returns the "a|b" captcha key chosen by GetACaptcha or GetACaptchaUsingTokenServer.
        /// After LogoutSession it is "".
        /// </summary>
        public string FetchNewCaptcha()
        {
            return selectedcaptcha.Trim();
        }

        /// <summary>
        /// Builds a 128-character verifier. Each character is picked uniformly from a 60-character
        /// pool, which leaves out 'l' and 'I', using the cryptographic RNG.
        /// </summary>
        static string GenerateCodeVerifier()
        {
            try
            {
                string pool = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNOPQRSTUVWXYZ0123456789";
                char[] chars = new char[128];
                for (int i = 0; i < chars.Length; i++)
                {
                    chars[i] = pool[RandomNumberGenerator.GetInt32(0, pool.Length)];
                }
                return new String(chars);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Recomputes the challenge from the verifier and compares it exactly and case-sensitively.
        /// Only the computed side is trimmed.
        /// </summary>
        public static bool ValidateMessage(string codeverifier, string codechallenge)
        {
            if (GenerateCodeChallenge(codeverifier).Trim() == codechallenge)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Produces the base64url form of the SHA-256 hash of the verifier: '+' becomes '-', '/'
        /// becomes '_' and trailing '=' is removed. A 32-byte hash gives 44 base64 characters,
        /// which become 43 after the one '=' is stripped.
        /// </summary>
        public static string GenerateCodeChallenge(string codeVerifier)
        {
            try
            {
                using (var sha256 = SHA256.Create())
                {
                    return Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier))),
                    "\\+", "-"), "\\/", "_"), "=+$", "");
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Asks the token server for the captcha named in the JWT. If the reply mentions a missing
        /// code challenge, it makes a new verifier and challenge and retries once with
        /// "captchaid|challenge". Otherwise it clears both fields.
        /// </summary>
        private async Task<string> GetACaptchaUsingTokenServer()
        {

            string captchaid = GetCaptchaIDFromJWT();

            string logintoken = GetLoginTokenFromJWT(sessiontoken);

            string data = await PerformHttpWebRequest(logintoken, tokenserverurl + "/api/fetch-captcha-using-captchaid", captchaid, "").ConfigureAwait(false);

            if (data.Contains("Probably Missing code challenge"))
            {
                codeverifier = GenerateCodeVerifier();
                codechallenge = GenerateCodeChallenge(codeverifier);
                data = await PerformHttpWebRequest(logintoken, tokenserverurl + "/api/fetch-captcha-using-captchaid", captchaid + "|" + codechallenge, "").ConfigureAwait(false);
            }
            else
            {
                codeverifier = "";
                codechallenge = "";
            }

            selectedcaptcha = "";

            // Only replies over 50 characters are used. The whole reply is kept in captchacode,
            // and selectedcaptcha becomes its second and third '|' fields, so "x|b|c|d" yields
            // "b|c".
            if (data.Length > 50)
            {
                try
                {
                    captchacode = data;
                    // A reply with fewer than three fields throws IndexOutOfRange, and the catch
                    // leaves selectedcaptcha empty.
                    selectedcaptcha = captchacode.Split("|")[1] + "|" + captchacode.Split("|")[2];

                }
                catch
                {
                    selectedcaptcha = "";
                }
            }

            return selectedcaptcha;
        }

        /// <summary>
        /// Blocks on the async captcha call. A reply over 100 characters is cached in captchas
        /// under the key "field0|field1" with field 2 as its value, and that key becomes the
        /// selection.
        /// </summary>
        private string GetACaptcha()
        {

            string captchaid = GetCaptchaIDFromJWT();

            string data = HEClient.GetCaptchaForCaptchaId(captchaid).ConfigureAwait(false).GetAwaiter().GetResult();


            selectedcaptcha = "";

            if (data.Length > 100)
            {
                try
                {
                    // Add throws on a key already cached. The catch then empties the selection and
                    // the fallback below picks from the cache instead.
                    captchas.Add(data.Split("|")[0] + "|" + data.Split("|")[1], data.Split("|")[2]);
                    selectedcaptcha = data.Split("|")[0] + "|" + data.Split("|")[1];
                }
                catch
                {
                    selectedcaptcha = "";
                }
            }

            // Fallback: picks random cached entries until one is fresh or the cache is empty. Each
            // stale entry it picks is removed as it goes.
            if (selectedcaptcha == "" && captchas.Count > 0)
            {
                // Current time in whole minutes since 1970-01-01 UTC, rounded to the nearest
                // minute.
                Int64 minutes = (Int64)(Math.Round((DateTime.UtcNow - (new DateTime(1970, 1, 1))).TotalMinutes));
                Int64 extractedminutes = 0;


                while (selectedcaptcha == "" && captchas.Count > 0)
                {
                    int index = 0;
                    // Draws a random position in the cache, and the foreach walks to that
                    // position.
                    int idToSearch = new Random().Next(captchas.Count);

                    foreach (var entry in captchas)
                    {
                        if (index == idToSearch)
                        {
                            selectedcaptcha = entry.Key.Trim();
                            break;
                        }
                        index++;
                    }

                    if (selectedcaptcha != "")
                    {
                        // The key's first field is read as minutes since the epoch. An unparsable
                        // field leaves 0 there, which always counts as stale.
                        Int64.TryParse(selectedcaptcha.Split("|")[0], out extractedminutes);
                        // Entries older than 60 minutes are dropped. With minutes = 1000, an entry
                        // stamped 939 is removed and one stamped 940 is kept.
                        if (extractedminutes < minutes - 60)
                        {
                            captchas.Remove(selectedcaptcha);
                            selectedcaptcha = "";
                        }
                    }

                }
            }

            return selectedcaptcha;
        }


        /// <summary>
        /// Result codes: "-4" means sessiontoken is empty, "-3" means a required claim is empty or
        /// kgt is 0 or less, "-2" means the validated payload is not a uak object, "-9" means an
        /// exception was thrown, and "Ok" means success. The credentials are set before validation,
        /// so they stay set after a "-2".
        /// </summary>
        public async Task<string> InitiateZaldaDorSessionLogin(string user, string clientpassword)
        {

            try
            {
                if (sessiontoken != "")
                {

                    var logintoken = GetLoginTokenFromJWT(sessiontoken);
                    var appresource = GetUserResourceFromJWT(sessiontoken);
                    var authsk = GetUserAuthSharedkeyFromJWT(sessiontoken);

                    // Removes only CRLF pairs. A lone '\n' or '\r' stays in the value.
                    authsk = authsk.Replace("\r\n", "");
                    logintoken = logintoken.Replace("\r\n", "");
                    appresource = appresource.Replace("\r\n", "");

                    long kgt = GetKGTFromJWT(sessiontoken);

                    if (logintoken != "" && appresource != "" && authsk != "" && kgt > 0)
                    {

                        SetZaldaDorCredentials(logintoken, appresource, user.Trim(), clientpassword.Trim(), "");

                        SetZaldaDor2Credentials(logintoken, appresource, user.Trim(), clientpassword.Trim());

                        // Completes at once, so the whole method runs synchronously on the
                        // caller's thread.
                        await Task.FromResult(0);

                        string userid = ValidateTokenInternal(sessiontoken, authsk);

                        // The validated payload must begin exactly with {"uak": and no leading
                        // whitespace. GetACaptcha's return value is ignored here because it also
                        // stores selectedcaptcha.
                        if (userid.StartsWith("{\"uak\":"))
                        {
                            GetACaptcha();
                        }
                        else
                            return "-2";

                        return "Ok";
                    }
                    else
                        return "-3";
                }
                else
                    return "-4";
            }
            catch
            {
                return "-9";
            }

        }


    }

}
