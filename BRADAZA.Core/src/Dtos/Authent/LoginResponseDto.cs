/*
 * Maps a login reply from JSON through Newtonsoft.Json names such as user_uuid and access_token,
 * on top of the ApiResponseWithCode base. Every mapped property ignores nulls: a JSON null leaves
 * the property unchanged, and a null property is left out when serializing.
 */
using Newtonsoft.Json;
using System;

namespace BRADAZA.Core.Dtos.Authent
{
    [Serializable]
    public class LoginResponseDto: ApiResponseWithCode
    {
        [JsonProperty("user_uuid", NullValueHandling = NullValueHandling.Ignore)]
        public string UserUId {  get; set; }

        [JsonProperty("email", NullValueHandling = NullValueHandling.Ignore)]
        public string Email {  get; set; }

        [JsonProperty("username", NullValueHandling = NullValueHandling.Ignore)]
        public string Username { get; set; }

        [JsonProperty("refresh_token", NullValueHandling = NullValueHandling.Ignore)]
        public string RefreshToken { get; set; }

        [JsonProperty("access_token", NullValueHandling = NullValueHandling.Ignore)]
        public string AccessToken { get; set; }

        [JsonProperty("codev2", NullValueHandling = NullValueHandling.Ignore)]
        public string CodeV2 { get; set; }


        [JsonProperty("msg", NullValueHandling = NullValueHandling.Ignore)]
        public string Message {  get; set; }

        /// <summary>
        /// Excluded from JSON in both directions, so it stays null after deserialization until code
        /// sets it.
        /// </summary>
        [JsonIgnore]
        public string Node_UUID { get; set; }
    }
}
