/*
 * Exposes a device-identification component whose GetValue and GetIdentifier return two read-only
 * strings, plus a helper that turns text into an SHA-512 hex digest.
 */
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Net.Sockets;

using System.Text;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using System.Data;

namespace ZaldaDor
{
    internal partial class Devicecomponent : DeviceId.IDeviceIdComponent
    {
        /// <summary>
        /// Get-only auto-property, so it can be set only during construction; GetValue returns it.
        /// </summary>
        private string DeviceId { get; }
        private string identifier { get; }

        private string Get512Hash(string code)
        {
            // Any exception, such as a null code failing at ToString, yields an empty string
            // instead of propagating.
            try
            {
                SHA512Managed hashString = new SHA512Managed();
                var hashValue = hashString.ComputeHash(Encoding.UTF8.GetBytes(code.ToString()));
                // BitConverter yields pairs like "0A-1F"; dropping dashes leaves 128 uppercase hex
                // characters for the 64-byte digest.
                return System.BitConverter.ToString(hashValue).Replace("-", "");
            }
            catch { return ""; }
        }
        /// <summary>
        /// Gets the value
        /// </summary>
        /// <returns>System.String.</returns>
        public string GetValue()
        {
            return DeviceId;
        }
        /// <summary>
        /// Gets the identifier
        /// </summary>
        /// <returns>System.String.</returns>
        public string GetIdentifier()
        {
            return identifier;
        }
    }
}
