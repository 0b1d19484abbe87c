/*
 * Defines response codes for ZSTP lookups and parses a response by scanning JSON tokens. ToObject
 * remembers the last property name it saw and assigns each following non-null value to the
 * matching field. Every string value under RWH is appended to the whitelist. WhiteListCacheItem
 * pairs a response code with a time-to-live for caching.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO;

namespace BRADAZA.Core.Dtos.ZstpDtos
{
    /// <summary>
    /// Most values are HTTP status numbers; ByPass and Block use 1 and 2, outside the HTTP range.
    /// </summary>
    public enum ZSTPResponseCodeEnum
    {
        Direct = 204,
        Proxy = 200,
        BadRequest = 400,
        Forbidden = 403,
        NotFound = 404,
        TooManyRequests = 429,
        BadGateway = 502,
        GatewayTimeout = 504,
        InternalServerError = 500,
        SecurityIssue = 301,
        ContentFilterPolicy = 412,
        BlockListUrl = 451,
        ByPass = 1,
        Block = 2,
    }

    [Serializable]
    public class ZstpResponseDto
    {
        public string Id { get; set; }
        public int Code { get; set; }
        public List<string> RealtimeWhiteList { get; set; }
        public string CFBlockTarget { get; set; }

        /// <summary>
        /// ToObject never sets HostnameOrIP, IsCached or IsTaskCanceled; they are left for callers.
        /// </summary>
        public string HostnameOrIP { get; set; }
        public bool IsCached { get; set; }
        public bool IsTaskCanceled { get; set; }

        /// <summary>
        /// A new response defaults to Direct with an empty whitelist, so a body with no code key
        /// yields 204.
        /// </summary>
        public ZstpResponseDto()
        {
            Code = (int)ZSTPResponseCodeEnum.Direct;
            RealtimeWhiteList = new List<string>();
        }

        public static ZstpResponseDto ToObject(string json)
        {
            var rs = new ZstpResponseDto();
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
            {
                var columnName = string.Empty;
                while (reader.Read())
                {
                    // Tokens with no value, such as StartObject, StartArray and null literals, are
                    // skipped. columnName therefore carries over from RWH through every string in
                    // its array; for example, "RWH":["a","b"] adds both a and b.
                    if (reader.Value != null)
                    {
                        if (reader.TokenType == JsonToken.PropertyName)
                        {
                            columnName = reader.Value.ToString();
                        }
                        else
                        {
                            // Keys match case-sensitively and unknown keys are ignored. A repeated
                            // id or code keeps its last value.
                            if (columnName == "id")
                            {
                                rs.Id = Convert.ToString(reader.Value);
                            }
                            else if (columnName == "code")
                            {
                                // Convert.ToInt16 throws OverflowException outside -32768 to 32767
                                // and FormatException for non-numeric strings. For example, code
                                // 451 becomes 451.
                                rs.Code = Convert.ToInt16(reader.Value);
                            }
                            else if (columnName == "CF_block_target")
                            {
                                rs.CFBlockTarget = Convert.ToString(reader.Value);
                            }
                            else if (columnName == "RWH")
                            {
                                rs.RealtimeWhiteList.Add(Convert.ToString(reader.Value));
                            }
                        }
                    }
                }
            }
            return rs;
        }
    }

    /// <summary>
    /// The parameterless constructor leaves both TimeToLive and ZstpResponseCode at zero.
    /// </summary>
    public class WhiteListCacheItem
    {
        public long TimeToLive { get; set; }
        public int ZstpResponseCode { get; set; }

        public WhiteListCacheItem() { }
        public WhiteListCacheItem(long timeToLive, int zstpResponseCode)
        {
            this.TimeToLive = timeToLive;
            this.ZstpResponseCode = zstpResponseCode;
        }
    }
}
