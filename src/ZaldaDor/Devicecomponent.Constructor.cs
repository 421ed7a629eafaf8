/*
 * Builds a device identity only when the code runs on an Azure VM whose marketplace metadata
 * matches the expected publisher, offer and plan. The constructor blocks on the attested-document
 * request, passes its extracted signature to ValidateSignature, and only on success reads the
 * compute metadata. From that JSON it sets DeviceId and identifier. An HttpRequestException leaves
 * DeviceId null, while other exceptions propagate to the caller.
 */
using System;
using DeviceId;
using System.Linq;
using System.Net.Http;


namespace ZaldaDor
{
    internal partial class Devicecomponent : IDeviceIdComponent
    {
        /// <summary>
        /// Both fields address the Azure Instance Metadata Service at its link-local address, so
        /// requests only resolve from inside an Azure VM.
        /// </summary>
        private string metadataattestationUrl = "http://169.254.169.254/metadata/attested/document?api-version=2020-09-01";
        private string metadatacomputeUrl = "http://169.254.169.254/metadata/instance/compute?api-version=2021-02-01";

        public Devicecomponent()
        {
            DeviceId = null;
            
            try
            {
                
                if (ValidateSignature(ExtractSignature(GetAzSignature().GetAwaiter().GetResult())))
                {
                    try
                    {
                        dynamic json = Newtonsoft.Json.JsonConvert.DeserializeObject(GetMetadata(metadatacomputeUrl).GetAwaiter().GetResult());

                        // All three marketplace checks must pass, otherwise DeviceId stays null
                        // and identifier is not assigned.
                        if (json != null && json.publisher.ToString().Trim().StartsWith("zaldadoropcprivatelimited") && json.offer.ToString().Trim().StartsWith("zaldador-") && json.plan.ToString().Contains("zaldadoropcprivatelimited"))
                        {
                            // The name field is used when vmScaleSetName is null, empty or
                            // whitespace, so scale-set instances share one name segment.
                            DeviceId = json.subscriptionId.ToString().Trim() + "|" + json.resourceGroupName.ToString().Trim() + "|" + ((string.IsNullOrEmpty(json.vmScaleSetName?.ToString()) || json.vmScaleSetName?.ToString().Trim() == "") ? json.name : json.vmScaleSetName).ToString().Trim() + "|" + json.publisher.ToString().Trim() + "|" + json.offer.ToString().Trim() + "|" + json.azEnvironment.ToString().Trim() + "|" + json.vmSize;
                            try
                            {
                                // A null or missing field throws inside the dynamic call, and the
                                // catch then falls back to hashing the subscription, group and VM
                                // or scale-set name joined by "!".
                                if (json.vmScaleSetName.ToString().Trim() != "")
                                {
                                    identifier = Get512Hash(json.placementGroupId.ToString().Trim());
                                }
                                else
                                {
                                    identifier = Get512Hash(json.vmId.ToString().Trim());
                                }
                            }
                            catch
                            {
                                identifier = Get512Hash(json.subscriptionId.ToString().Trim() + "!" + json.resourceGroupName.ToString().Trim() + "!" + ((string.IsNullOrEmpty(json.vmScaleSetName?.ToString()) || json.vmScaleSetName?.ToString().Trim() == "") ? json.name : json.vmScaleSetName).ToString().Trim());
                            }
                        }
                        else
                        {                           
                            DeviceId = null;
                        }

                    }
                    catch (HttpRequestException)
                    {
                        DeviceId = null;
                    }
                }
            }
            catch (HttpRequestException)
            {
                DeviceId = null;
            }

        }
    }
}
