using Newtonsoft.Json;
using System;

namespace BRADAZA.Core.Dtos
{
    /// <summary>
    /// Application bypass list payload; the rules are grouped as in BaApplicationRules.
    /// </summary>
    [Serializable]
    public class BypassListAppDto
    {
        [JsonProperty("codev2")]
        public string CodeV2 { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("original")]
        public BaApplicationRules Original { get; set; }
    }
}
