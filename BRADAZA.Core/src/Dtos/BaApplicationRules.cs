/*
 * Maps allow, block and proxy lists of application rules, each rule naming an app by name, id and
 * SHA-256 hash.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BRADAZA.Core.Dtos
{
    /// <summary>
    /// No constructor creates the three lists, so a key absent from the JSON leaves its list null.
    /// </summary>
    [Serializable]
    public class BaApplicationRules
    {
        [JsonProperty("allow")]
        public List<AppInfoRule> Allow { get; set; }

        [JsonProperty("block")]
        public List<AppInfoRule> Block { get; set; }

        [JsonProperty("proxy")]
        public List<AppInfoRule> Proxy { get; set; }
    }

    [Serializable]
    public class AppInfoRule
    {
        [JsonProperty("app_name")]
        public string AppName { get; set; }
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("sha256")]
        public string Sha256 { get; set; }
    }
}
