/*
 * Static fields for the signed-in user's session. All code in the process shares one copy, so
 * values persist until overwritten.
 */
using System;

namespace BRADAZA.Core.Dtos.Authent
{
    public class UserSessionInfo
    {
        public static string Email;
        public static string Username;
        public static string UserUId;
        public static string Mode;
        public static string Node_UUID;
        public static string ChannelUri;
        public static DateTime ChannelUriCreated;
        public static string LicenseStatus;
    }
}
