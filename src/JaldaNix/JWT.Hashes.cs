/*
 * Computes a SHA-512 digest of a string's UTF-8 bytes and returns it as text, either Base64 or
 * uppercase hex. Both methods run the same hashing steps and differ only in how the digest is
 * encoded. Any exception, including a null input, is caught and turned into an empty string.
 */
using System;
using System.Text;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Jose;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;

namespace JaldaNix
{
    public partial class JWT
    {
        public static string Get512EncodedHash(string code)
        {
            try
            {
                var data = Encoding.UTF8.GetBytes(code);
                using (SHA512Managed sha = new SHA512Managed())
                {
                    var hashedInputBytes = sha.ComputeHash(data);
                    // The 64-byte digest becomes 88 Base64 characters, with padding included.
                    return Convert.ToBase64String(hashedInputBytes);
                }
            }
            catch
            {
                // A null code throws inside GetBytes and ends up here, so callers must treat an
                // empty result as failure.
                return "";
            }
        }
        public static string Get512Hash(string code)
        {
            try
            {
                var data = Encoding.UTF8.GetBytes(code);
                using (SHA512Managed sha = new SHA512Managed())
                {
                    var hashedInputBytes = sha.ComputeHash(data);
                    // Convert to text
                    // StringBuilder Capacity is 128, because 512 bits / 8 bits in byte * 2 symbols for byte 
                    var hashedInputStringBuilder = new StringBuilder(128);
                    // "X2" writes each byte as two zero-padded uppercase hex digits, so 10 becomes
                    // "0A" and the result is always 128 characters.
                    foreach (var b in hashedInputBytes)
                        hashedInputStringBuilder.Append(b.ToString("X2"));
                    return hashedInputStringBuilder.ToString();
                }
            }
            catch
            {
                return "";
            }
        }
    }

}
