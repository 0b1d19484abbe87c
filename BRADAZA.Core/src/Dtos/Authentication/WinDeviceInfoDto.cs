/*
 * Describes this Windows device to the server under Newtonsoft.Json snake_case names. The
 * constructor fills fixed values, empty security strings and the agent version. Model, DisplayName
 * and DeviceName stay null for callers to set.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace BRADAZA.Core.Dtos.Authentication
{
    [Serializable]
    public class WinDeviceInfoDto
    {
        [JsonProperty("brand")]
        public string Brand { get; set; }
        [JsonProperty("model")]
        public string Model { get; set; }
        [JsonProperty("display_name")]
        public string DisplayName { get; set; }
        [JsonProperty("device_name")]
        public string DeviceName { get; set; }
        [JsonProperty("version")]
        public string Version { get; set; }
        [JsonProperty("platform")]
        public string Platform { get; set; }
        [JsonProperty("security_patch")]
        public string SecurityPatch { get; set; }
        [JsonProperty("agent_ver")]
        public string AgentVer { get; set; }

        [JsonProperty("fw_status")]
        public string FirewallStatus { get; set; }
        [JsonProperty("av_status")]
        public string AntiVirusStatus { get; set; }
        [JsonProperty("av_name")]
        public string AntiVirusName { get; set; }
        [JsonProperty("av_uptodate")]
        public string AntiVirusUpToDate { get; set; }

        public WinDeviceInfoDto()
        {
            Brand = "Windows";
            SecurityPatch = string.Empty;
            Platform = "Windows";
            // Reads the executable's file version on every construction, so each new instance
            // touches the file system.
            AgentVer = GetAppVersion();
            FirewallStatus = string.Empty;
            AntiVirusStatus = string.Empty;
            AntiVirusName = string.Empty;
            AntiVirusUpToDate = string.Empty;
            Version = "N/A";
        }

        private string GetAppVersion()
        {
            string appVersion = FileVersionInfo.GetVersionInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Bradaza.exe"))?.FileVersion ?? string.Empty;
            return "Bradaza_" + appVersion;
        }
    }
}
