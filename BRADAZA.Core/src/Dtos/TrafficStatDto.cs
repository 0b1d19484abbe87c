/*
 * Maps processed traffic and scanned session counts as 64-bit values from the processed_traffic
 * and scanned_sessions keys.
 */
using Newtonsoft.Json;
using System;

namespace BRADAZA.Core.Dtos
{
    [Serializable]
    public class TrafficStatDto
    {
        [JsonProperty("processed_traffic")]
        public long ProcessedTraffic { get; set; }
        [JsonProperty("scanned_sessions")]
        public long ScannedSessions { get; set; }
    }
}
