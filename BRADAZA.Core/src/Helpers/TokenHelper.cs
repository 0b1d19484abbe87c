/*
 * Classifies an access token as Valid, Expired or InValid by decoding the JWT payload segment and
 * comparing its exp claim with the current UTC time; a malformed token or a parse error yields
 * InValid.
 */
using BRADAZA.Core.Consts;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Text;

namespace BRADAZA.Core.Helpers
{
    /// <summary>
    /// Reads the expiry ("exp", seconds since 1970) of a JWT access token; the signature is the
    /// server's business and is not checked here.
    /// </summary>
    public static class TokenHelper
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static TokenStatusEnum CheckTokenStatus(string token, bool isWriteLog = false)
        {
            // Stays InValid unless a three-part token with an exp claim is decoded.
            var status = TokenStatusEnum.InValid;
            try
            {
                var parts = (token ?? string.Empty).Split('.');
                if (parts.Length == 3)
                {
                    var payload = parts[1].Replace('-', '+').Replace('_', '/');
                    // Restores base64 padding: a 22-character payload gets (4 - 2) % 4 = 2 '=' to
                    // reach 24, while a 24-character one gets none.
                    payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                    var exp = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))["exp"];
                    if (exp != null)
                    {
                        // An exp equal to the current second counts as Expired.
                        status = DateTimeOffset.FromUnixTimeSeconds(exp.Value<long>()) > DateTimeOffset.UtcNow
                            ? TokenStatusEnum.Valid
                            : TokenStatusEnum.Expired;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[Token] Read access token failed");
            }
            if (isWriteLog)
            {
                logger.Info("[Trace][Token] Access token status: " + status.ToString());
            }
            return status;
        }
    }
}
