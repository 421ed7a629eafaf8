/*
 * Checks an instance metadata attestation document: GetAzSignature fetches it through GetMetadata,
 * ExtractSignature takes its "signature" field, and ValidateSignature verifies that field as
 * PKCS#7. Every failure collapses to "" or false instead of throwing, except HTTP errors in
 * GetMetadata.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography.Pkcs;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ZaldaDor
{
    internal partial class Devicecomponent
    {
        /// <summary>
        /// One static client is reused by every instance and request instead of being created per
        /// call.
        /// </summary>
        private static readonly HttpClient metadataclient = new HttpClient();

        /// <summary>
        /// GET of an instance metadata URL, which answers only requests with "Metadata: true".
        /// </summary>
        private async Task<string> GetMetadata(string url)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("Metadata", "true");
            var response = await metadataclient.SendAsync(request).ConfigureAwait(false);
            // A non-success status throws HttpRequestException instead of returning the body.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        private Task<string> GetAzSignature()
        {
            return GetMetadata(metadataattestationUrl);
        }

        private string ExtractSignature(string json)
        {
            try
            {
                // A missing field gives "" through ??, and non-JSON input gives "" through the
                // catch.
                return (string)JObject.Parse(json)["signature"] ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// True when the signature is a PKCS#7 SignedCms whose signature and certificate chain
        /// verify.
        /// </summary>
        private bool ValidateSignature(string signature)
        {
            try
            {
                var signedcms = new SignedCms();
                signedcms.Decode(Convert.FromBase64String(signature));
                // false means the certificate chain is validated as well as the signature itself.
                signedcms.CheckSignature(false);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
