/*
 * Holds the tokens and user fields kept after sign-in. ChannelUri and its timestamp carry
 * System.Text.Json's JsonIgnore, so only that serializer leaves them out.
 */
using System;
using System.Text.Json.Serialization;

namespace BRADAZA.Core.Dtos.Authent 
{

    [Serializable]
    public class LoginTokenStore
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string Mode { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }
        public string UserUId { get; set; }
        public string Node_UUID { get; set; }

        [JsonIgnore]
        public string ChannelUri { get; set; }

        [JsonIgnore]
        public DateTime CreatedAtChannelUri {get; set;}

        public string LicenseStatus { get; set; }

        /// <summary>
        /// Every string property starts empty rather than null, and CreatedAtChannelUri takes the
        /// local time at construction.
        /// </summary>
        public LoginTokenStore()
        {
            AccessToken = string.Empty;
            RefreshToken = string.Empty;
            Mode = string.Empty;
            Email = string.Empty;
            Username = string.Empty;
            UserUId = string.Empty;
            Node_UUID = string.Empty;
            ChannelUri = string.Empty;
            CreatedAtChannelUri = DateTime.Now;
            LicenseStatus = string.Empty;
        }

    }
}
