/*
 * Encrypts a UTF-8 string with an RSA public key supplied as a JWK JSON object and returns the
 * ciphertext as Base64. The JWK's "n" and "e" members are deserialized, converted from URL-safe to
 * standard Base64, decoded into RSAParameters, then imported into the provider before encryption.
 */
using System;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;

namespace JaldaNix
{
    internal class RsaEncryptor
    {
        public static string EncryptData(string jwkPublicKeyJson, string dataToEncrypt)
        {
            var rsaParameters = JwkJsonToRsaParameters(jwkPublicKeyJson);

            using (var rsa = new RSACryptoServiceProvider())
            {
                // Only modulus and exponent are set, so the provider holds a public key only.
                rsa.ImportParameters(rsaParameters);
                byte[] dataBytes = Encoding.UTF8.GetBytes(dataToEncrypt);
                // Passing false selects PKCS#1 v1.5 padding rather than OAEP; input longer than
                // the modulus size minus 11 bytes throws a CryptographicException.
                byte[] encryptedDataBytes = rsa.Encrypt(dataBytes, false);
                return Convert.ToBase64String(encryptedDataBytes);
            }
        }

        private static RSAParameters JwkJsonToRsaParameters(string jwkPublicKeyJson)
        {
            // A JWK lacking "n" or "e" leaves that property null, making the Replace call below
            // throw.
            var jwkData = JsonConvert.DeserializeObject<JwkData>(jwkPublicKeyJson);
            var modulus = UrlSafeBase64ToStandardBase64(jwkData.Modulus);
            var exponent = UrlSafeBase64ToStandardBase64(jwkData.Exponent);

            var rsaParameters = new RSAParameters
            {
                Modulus = Convert.FromBase64String(modulus),
                Exponent = Convert.FromBase64String(exponent)
            };
            return rsaParameters;
        }

        private static string UrlSafeBase64ToStandardBase64(string urlSafeBase64)
        {
            // Replace URL-safe characters with standard Base64 characters
            urlSafeBase64 = urlSafeBase64.Replace('-', '+').Replace('_', '/');

            // Add padding characters if necessary
            int padding = urlSafeBase64.Length % 4;
            if (padding > 0)
            {
                // For example, a 10-character string has remainder 2, so two '=' are appended to
                // reach 12.
                urlSafeBase64 += new string('=', 4 - padding);
            }

            return urlSafeBase64;
        }

        private class JwkData
        {
            [JsonProperty("n")]
            public string Modulus { get; set; }
            [JsonProperty("e")]
            public string Exponent { get; set; }
        }
    }
}
