/*
 * Calls the OAuth login and refresh endpoints, sending the auth code or refresh token together
 * with the device UUID, device info and push channel URI. Results come back as dtos that carry the
 * HTTP status. The refresh call turns offline, DNS and other failures into marker status codes
 * (Gone, SeeOther, BadRequest), which OAuthentHandler maps to token states.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using NLog;
using System.Net;
using BRADAZA.Core.Dtos.Authent;
using BRADAZA.Core.Dtos.Authentication;
using BRADAZA.Core.Helpers;

namespace BRADAZA.Core.HttpClientHelper.AuthHandler
{
    public class OAuthentConsumer : ApiConsumerBase, IOAuthentConsumer
    {
        private readonly string _version;
        private Logger _logger = LogManager.GetCurrentClassLogger();
        public OAuthentConsumer(string baseUrl, string version) : base(baseUrl)
        {
            this._version = version;
        }

        public async Task<RefreshTokenResponseDto> GetNewAccessToken(string mode, string refreshToken, string channelUri)
        {
            _logger.Info("[Trace][RefreshToken] 1. Call API");
            var result = new RefreshTokenResponseDto();
            // With no network the API is not called; Gone is the marker OAuthentHandler reads as
            // NoNetwork.
            if (!Utilities.IsNetworkAvailable())
            {
                _logger.Info("[Trace][RefreshToken] 35");
                result.StatusCode = HttpStatusCode.Gone;
                return result;
            }
            try
            {
                //handle login flow
                var url = "oauth/" + _version + "/" + mode + "/endpoint/refresh";
                // When no channel URI is known yet, a fixed placeholder URI is sent in its place.
                var data = new
                {
                    refresh_token = refreshToken,
                    uuid = ConfigHelper.GetDeviceUUId(),
                    device = ConfigHelper.GetWinDeviceInfo(),
                    channel_uri = string.IsNullOrEmpty(channelUri) ? "https://wns2-pn1p.notify.windows.com/?token=CHANNEL_TOKEN_PLACEHOLDER" : channelUri,
                    push_method = "WNS"
                };
                // PostEntityWithCode does not throw on error statuses, so 4xx and 5xx replies
                // arrive here as a result carrying that StatusCode.
                result = await PostEntityWithCode<RefreshTokenResponseDto>(url, data);
            }
            catch (HttpRequestException e)
            {
                //handle case can not resolve DNS
                if (e.ToString().Contains("cloud-api.example"))
                {
                    // Only a request failure whose text names the API host is marked SeeOther,
                    // which the handler reads as a DNS error; any other HttpRequestException
                    // leaves result as it was before the call.
                    _logger.Info("[Trace] 52 remote DNS can not resolve");
                    result.StatusCode = HttpStatusCode.SeeOther;
                }
            }
            catch (Exception e)
            {
                _logger.Info("[Refresh token] 47: " + e.Message);
                _logger.Error(e, "[Refresh token] 49: ");
                // Any other exception is reported as BadRequest, which the handler treats as an
                // invalid token.
                result.StatusCode = HttpStatusCode.BadRequest;
                return result;
            }
            return result;
        }

        //Called in case get data from auth code
        public async Task<LoginResponseDto> GetBradazaToken(string authentCode, string mode, string channelUri)
        {
            //nodeUId
            var nodeUUId = ConfigHelper.GetDeviceUUId();
            var url = "oauth/" + _version + "/" + mode + "/endpoint/login";
            var data = new
            {
                code = authentCode,
                uuid = nodeUUId,
                device = ConfigHelper.GetWinDeviceInfo(),
                channel_uri = string.IsNullOrEmpty(channelUri) ? "https://wns2-pn1p.notify.windows.com/?token=CHANNEL_TOKEN_PLACEHOLDER" : channelUri,
                push_method = "WNS"
            };
            // Unlike in the refresh call, failures here are not caught and reach the caller.
            LoginResponseDto result = await PostEntityWithCode<LoginResponseDto>(url, data);
            // The device UUID sent in the request is stored on the result so the caller can keep
            // it in the session.
            result.Node_UUID = nodeUUId;
            return result;
        }

    }
}
