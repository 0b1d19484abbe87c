/*
 * Holds the data for one TCP session, together with the key that identifies it and the record
 * queued for each captured packet. SessionItem serializes to JSON with snake_case names. Its
 * duration and start time are derived from timestamps that are themselves left out of JSON.
 * ToDrawSessionItem flattens a session into an object array of 11 values, or 15 when application
 * details are present. SessionKeyItem compares by destination address and port only, so all
 * traffic to one endpoint shares a dictionary entry.
 */
using BRADAZA.Core.Consts;
using BRADAZA.Core.Dtos;
using BRADAZA.Core.Helpers;
using BRADAZA.Monitor.Common;
using Newtonsoft.Json;
using System;
using System.Net;

namespace BRADAZA.Monitor.Proxy
{
    [Serializable]
    public class SessionItem
    {
        [JsonProperty("client_ip")]
        public string ClientIp { get; set; }

        [JsonProperty("target_ip")]
        public string TargetIp { get; set; }

        [JsonProperty("target_port")]
        public int TargetPort { get; set; }

        [JsonProperty("domain")]
        public string Domain { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        /// <summary>
        /// Milliseconds from StartTimeObj to FinAccessTime if a FIN was seen, otherwise to the last
        /// AccessTime. For example, a start at 10:00:00.000 and a last packet at 10:00:01.500 with
        /// no FIN gives 1500.
        /// </summary>
        [JsonProperty("duration_time")]
        public int DurationTime
        {
            get
            {
                if (FinAccessTime.HasValue)
                {
                    return (int)(FinAccessTime.Value - StartTimeObj).TotalMilliseconds;
                }

                return (int)(AccessTime - StartTimeObj).TotalMilliseconds;
            }
        }

        /// <summary>
        /// Recomputed from StartTimeObj on every read, so it cannot drift from the stored start.
        /// </summary>
        [JsonProperty("start_time")]
        public long StartTime
        {
            get
            {
                return Utilities.GetTimeMiliseconds(StartTimeObj);
            }
        }

        /// <summary>
        /// TrafficMonitor adds the IP total length of every counted packet here.
        /// </summary>
        [JsonProperty("traffic_up")]
        public int TrafficUp { get; set; }

        [JsonProperty("traffic_down")]
        public int TrafficDown { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("response_code")]
        public int ResponseCode { get; set; }

        /// <summary>
        /// These timestamps are JsonIgnore, so only the derived start_time and duration_time values
        /// are written.
        /// </summary>
        [JsonIgnore]
        public DateTime StartTimeObj { get; set; }

        [JsonIgnore]
        public DateTime? FinAccessTime { get; set; }

        /// <summary>
        /// Refreshed on every packet for the session; TrafficMonitor closes the session once this
        /// is at least its timeout in the past.
        /// </summary>
        [JsonIgnore]
        public DateTime AccessTime { get; set; }

        [JsonProperty("app_name")]
        public string AppName { get; set; }

        [JsonProperty("app_version")]
        public string AppVersion { get; set; }

        [JsonProperty("app_vender_name")]
        public string AppVendorName { get; set; }

        [JsonProperty("app_icon")]
        public string AppIcon { get; set; }

        /// <summary>
        /// True when any of the four app fields is non-empty, except that response code 204 always
        /// forces the short form. For example, AppName "Editor" with code 200 gives true, and the
        /// same with 204 gives false.
        /// </summary>
        private bool IsGenerateAppInfo
        {
            get
            {
                return (!string.IsNullOrEmpty(AppName)
                        || !string.IsNullOrEmpty(AppVersion)
                        || !string.IsNullOrEmpty(AppVendorName)
                        || !string.IsNullOrEmpty(AppIcon))
                        && ResponseCode != (int)BradazaCode.ACL_PERMIT;
            }
        }

        /// <summary>
        /// Positions are fixed: the first 11 entries are identical in both forms, and the four app
        /// fields, when present, sit at indexes 11 to 14.
        /// </summary>
        public object[] ToDrawSessionItem()
        {
            if (!IsGenerateAppInfo)
            {
                return CreateSessionWithoutApplication();
            }

            return CreateSession();
        }

        private object[] CreateSession()
        {
            return new object[]
            {
                ClientIp,
                TargetIp,
                TargetPort,
                Domain,
                Path,
                DurationTime,
                StartTime,
                TrafficUp,
                TrafficDown,
                Type,
                ResponseCode,
                AppName, AppVersion, AppVendorName, AppIcon //APP INFO
            };
        }

        private object[] CreateSessionWithoutApplication()
        {
            return new object[]
            {
                ClientIp,
                TargetIp,
                TargetPort,
                Domain,
                Path,
                DurationTime,
                StartTime,
                TrafficUp,
                TrafficDown,
                Type,
                ResponseCode
            };
        }

        public void AddApplicationInfo(ApplicationInfoDto info)
        {
            // A null info leaves the session unchanged; otherwise all four fields are overwritten,
            // even with null values from info.
            if (info == null)
            {
                return;
            }

            AppName = info.DisplayName;
            AppVersion = info.Version;
            AppVendorName = info.Publisher;
            AppIcon = info.IconBase64;
        }
    }
    /// <summary>
    /// Two keys are equal when their address and port match, and GetHashCode hashes an anonymous
    /// type over the same two values so that equal keys hash alike. The source address and port are
    /// not part of the key, so different local connections to one endpoint fall into a single
    /// session.
    /// </summary>
    public class SessionKeyItem
    {
        public IPAddress DestAddress { get; set; }

        public int DestPort { get; set; }

        public override bool Equals(object obj)
        {
            var right = (SessionKeyItem)obj;
            return object.Equals(DestAddress, right.DestAddress) && DestPort.Equals(right.DestPort);
        }

        public override int GetHashCode()
        {
            return new { DestAddress, DestPort }.GetHashCode();
        }
    }

    /// <summary>
    /// ProcessId is 0 when the owning process is unknown or is one that MonitorTrafic treats as a
    /// system process.
    /// </summary>
    public class PacketQueueItem
    {
        public string HostNameOrIP { get; set; }

        public int ResponseCode { get; set; }

        public IPAddress SrcAddress { get; set; }

        public IPAddress DestAddress { get; set; }

        public bool IsSync { get; set; }

        public bool IsACK { get; set; }

        public int DestPort { get; set; }

        public int PackageLenght { get; set; }

        public bool Finished { get; set; }

        public int ProcessId { get; set; }
    }
}
