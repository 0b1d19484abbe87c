/*
 * Maps a bypass list from JSON: a version, a code string and two rule sets, original and sha256.
 * Each rule set holds one allow object of domain, keyword, suffix, IP and CIDR string lists.
 * Constructors create the allow object and some of the lists up front, so those can be read
 * without null checks when the JSON omits them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BRADAZA.Core.Dtos
{
    [Serializable]
    public class BypassListDomainDto
    {
        [JsonProperty("codev2")]
        public string CodeV2 { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
        /// <summary>
        /// Original and Sha256 are not created by any constructor and stay null if the JSON omits
        /// them.
        /// </summary>
        [JsonProperty("original")]
        public BradazaDomainIPRule Original { get; set; }
        [JsonProperty("sha256")]
        public BradazaDomainIPRule Sha256 { get; set; }
    }

    [Serializable]
    public class BradazaDomainIPRule
    {
        [JsonProperty("allow")]
        public BaRuleObject Allow { get; set; }

        /// <summary>
        /// Creating Allow here means a rule set whose JSON lacks allow still exposes empty Domain,
        /// DomainSuffix and Ip lists.
        /// </summary>
        public BradazaDomainIPRule()
        {
            Allow = new BaRuleObject();
        }
    }

    [Serializable]
    public class BaRuleObject
    {
        [JsonProperty("domain")]
        public List<string> Domain { get; set; }

        [JsonProperty("domain-keyword")]
        public List<string> DomainKeyword { get; set; }

        [JsonProperty("domain-suffix")]
        public List<string> DomainSuffix { get; set; }

        [JsonProperty("ip")]
        public List<string> Ip { get; set; }

        [JsonProperty("ip-CIDR")]
        public List<string> IpCidr { get; set; }

        /// <summary>
        /// Only Domain, DomainSuffix and Ip start as empty lists; DomainKeyword and IpCidr stay
        /// null unless the JSON supplies them.
        /// </summary>
        public BaRuleObject()
        {
            Domain = new List<string>();
            DomainSuffix = new List<string>();
            Ip = new List<string>();
        }
    }
}
