/*
 * Maps a token-refresh reply: new access and refresh tokens, two code strings and an expiry
 * timestamp under expire_ts.
 */
using Newtonsoft.Json;
using System;
using System.Net;

namespace BRADAZA.Core.Dtos.Authent
{
    [Serializable]
    public class RefreshTokenResponseDto : ApiResponseWithCode
    {
        [JsonProperty("access_token", NullValueHandling = NullValueHandling.Ignore)]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token", NullValueHandling = NullValueHandling.Ignore)]
        public string RefreshToken { get; set; }

        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public string Code { get; set; }

        [JsonProperty("codev2", NullValueHandling = NullValueHandling.Ignore)]
        public string CodeV2 { get; set; }

        /// <summary>
        /// Stays 0 when expire_ts is missing or null, since nulls are ignored and a long defaults
        /// to zero.
        /// </summary>
        [JsonProperty("expire_ts", NullValueHandling = NullValueHandling.Ignore)]
        public long ExprireTS { get; set; }

        /// <summary>
        /// StatusCode starts as Gone, so an instance reads as HTTP 410 until something sets it.
        /// </summary>
        public RefreshTokenResponseDto() 
        {
            StatusCode = HttpStatusCode.Gone;
        }
    }
}
