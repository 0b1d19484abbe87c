/*
 * Maps license details from a server reply, with every value kept as a string. Properties with
 * underscored JSON keys, such as expired_at, map through attributes. The others bind by their own
 * names.
 */
using Newtonsoft.Json;
using System;
using System.Net;

namespace BRADAZA.Core.Dtos
{
    [Serializable]
    public class LicenseDto : ApiResponseWithCode
    {
        public string Codev2 { get; set; }

        /// <summary>
        /// Status starts as the text None and StatusCode as OK, so an instance not filled from a
        /// reply reads as success with no license status.
        /// </summary>
        public LicenseDto() {
            Status = "None";
            StatusCode = HttpStatusCode.OK;
        }
        
        public string Message { get; set; }
        [JsonProperty("expired_at")]
        public string ExpiredAt { get; set; }
        [JsonProperty("license_used")]
        public string LicenseUsed { get; set; }
        public string Status { get; set; }
        [JsonProperty("valid_until")]
        public string ValidUntil { get; set; }
        public string Plan { get; set; }
        [JsonProperty("member_seats")]
        public string MemberSeats { get; set; }
        [JsonProperty("member_used")]
        public string MemberUsed { get; set; }
        [JsonProperty("billing_cycle")]
        public string BillingCycle { get; set; }
        [JsonProperty("next_billing")]
        public string NextBilling { get; set; }
        public string Type { get; set; }
        [JsonProperty("max_devices_per_user")]
        public string MaxDevicesPerUser { get; set; }
    }
}
