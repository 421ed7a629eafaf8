/*
 * Fetches instance metadata, checks that its publisher, offer and plan fields match expected
 * prefixes, and returns selected fields joined by "!", or an empty string when they do not match.
 */
using ZaldaDor;
using DeviceId;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace ZaldaDor
{
    partial class Devicecomponent : IDeviceIdComponent
    {
        public string GetMetaDataForLicensing()
        {
            // Blocks the calling thread until the metadata request finishes.
            var result = GetMetadata(metadatacomputeUrl).GetAwaiter().GetResult();
            dynamic response = JsonConvert.DeserializeObject(result);
            if(response != null && response.publisher.ToString().Trim().StartsWith("lantevel") && response.offer.ToString().Trim().StartsWith("zaldador-") && response.plan.ToString().Contains("lantevel"))
            {
                var subscriptionId = response.subscriptionId.ToString().Trim();
                var resourceGroupName = response.resourceGroupName.ToString().Trim();
                // Uses the instance name when vmScaleSetName is missing, empty or only whitespace.
                var vmScaleSetName = ((string.IsNullOrEmpty(response.vmScaleSetName?.ToString()) || response.vmScaleSetName?.ToString().Trim() == "") ? response.name : response.vmScaleSetName).ToString().Trim();
                var publisher = response.publisher.ToString().Trim();
                var offer = response.offer.ToString().Trim();
                var azEnvironment = response.azEnvironment.ToString().Trim();
                var size = response.vmSize.ToString().Trim();
                var location = response.location.ToString().Trim();
                // Fields keep this fixed order, e.g. "sub!rg!vmss!pub!offer!env!size!loc".
                var publisherstring = subscriptionId + "!" + resourceGroupName + "!" + vmScaleSetName + "!" + publisher + "!" + offer + "!" + azEnvironment + "!" + size + "!" + location;
                return publisherstring;

            }
            // An empty string means the metadata failed the checks.
            return "";
        }
    }
}
