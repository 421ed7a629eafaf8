/*
 * Builds a licence-renewal payload string from the machine's CPU and core counts, the creation
 * time of a marker file and the OS description. It also exposes a device identifier through
 * IDeviceIdComponent. GetLicensedRenewalPayload gives an empty string on any exception, when no
 * cores are reported, or when the file time fails its check. Helpers for a bearer-authorized HTTP
 * POST and a hex SHA-512 digest sit alongside it.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using DeviceId;
using Hardware.Info;
using System.Threading;
using System.Linq;

namespace ZaldaDor
{
    class MachineToken : IDeviceIdComponent
    {
        public string DeviceId { get; set; }
        private HardwareInfo hardwareInfo;
        public string RenewedLoginToken { get; }
        public string Authcode { get; }
        public string Authresponse { get; }
        public string Password { get; }
       
        public int Cpucount { get; }
        public int Corecount { get; }
        
        /// <summary>
        /// Reports whatever was last assigned to DeviceId, so it must be set before the component
        /// is read.
        /// </summary>
        public string GetValue()
        {
            return DeviceId;
        }
        #region Internal functions
        /// <summary>
        /// Returns the response text only for a 200 OK status and an empty string otherwise. Any
        /// non-empty contenttype switches the header to JSON.
        /// </summary>
        private static string PerformHttpWebRequest(string bearertoken, string httpurl, string Body, string contenttype)
        {
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(httpurl);
            if (string.IsNullOrEmpty(contenttype))
                httpWebRequest.ContentType = "application/text";
            else
                httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";
            httpWebRequest.Headers.Add("Authorization", "Bearer " + bearertoken);
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                string json = Body.ToString();
                streamWriter.Write(json);
                streamWriter.Flush();
                streamWriter.Close();
            }
            try
            {
                // GetResponse throws for error statuses, so those reach the catch below and also
                // yield an empty string.
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                if (httpResponse.StatusCode.ToString() == "OK")
                {
                    var streamReader1 = new StreamReader(httpResponse.GetResponseStream());
                    return streamReader1.ReadToEnd().ToString();
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Exception Occured while performing HTTP Request" + ex.Message);
                return "";
            }
            return "";
        }
        /// <summary>
        /// Hashes the UTF-8 bytes and returns them as uppercase hex with dashes removed, 128
        /// characters for SHA-512, or an empty string on any exception.
        /// </summary>
        private static string Get512Hash(string code)
        {
            try
            {
                SHA512Managed sha512 = new SHA512Managed();
                return BitConverter.ToString(sha512.ComputeHash(Encoding.UTF8.GetBytes(code.ToString()))).Replace("-", String.Empty);
            }
            catch { return ""; }
        }
       
        internal string GetLicensedRenewalPayload(string resource, string licensecode, string logintoken, string renewallicensecode)
        {
            try
            {
                hardwareInfo = new HardwareInfo();
                hardwareInfo.RefreshCPUList();

                // Corecount totals cores across every CPU, and cpucore multiplies that total by
                // the CPU count: two CPUs with 4 cores each give 8 × 2 = 16. No CPUs or no cores
                // gives 0 and an empty payload.
                int CPUCount = hardwareInfo.CpuList.Count();
                int Corecount = 0;
                foreach (Hardware.Info.CPU cpu in hardwareInfo.CpuList)
                {
                    foreach (Hardware.Info.CpuCore core in cpu.CpuCoreList)
                    {
                        Corecount++;
                    }
                }
                int cpucore = Corecount * CPUCount;
                if (cpucore == 0)
                    return "";

                string Filenetwork0 = Directory.GetCurrentDirectory() + System.IO.Path.DirectorySeparatorChar + "zaldador.mac";
                var datecreationnetwork0 = File.GetCreationTime(Filenetwork0);
                long dcreationnetwork0 = datecreationnetwork0.Ticks;

                int itr = 0;
                // Rereads the creation time up to three times, one second apart, while the ticks
                // are zero or start with that prefix. If they still start with it afterwards, no
                // payload is returned.
                while ((dcreationnetwork0 == 0 || dcreationnetwork0.ToString().StartsWith("50491")) && itr < 3)
                {
                    datecreationnetwork0 = File.GetCreationTime(Filenetwork0);
                    dcreationnetwork0 = datecreationnetwork0.Ticks;
                    // Sleep for 1 seconds.
                    Thread.Sleep(1000);
                    itr++;
                }
                if (dcreationnetwork0.ToString().StartsWith("50491"))
                    return "";
                // Fields up to the resource are joined with "!", then "|" separates the login
                // token and OS description and ends the string, e.g.
                // "LicensedRenewal!L!16!R!res|tok|os|".
                return "LicensedRenewal!" + licensecode + "!" + cpucore.ToString() + "!" + renewallicensecode +"!" + resource + "|" + logintoken + "|" + System.Runtime.InteropServices.RuntimeInformation.OSDescription.ToString() + "|";
            }
            catch { return ""; }
        }

        #endregion
    }
}
