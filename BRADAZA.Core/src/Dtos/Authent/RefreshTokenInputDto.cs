/*
 * Request body holding the refresh token, serialized under the JSON name refresh_token.
 */
using Newtonsoft.Json;
using System;

namespace BRADAZA.Core.Dtos.Authent
{
    [Serializable]
    public class RefreshTokenInputDto
    {
        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

    }
}
