/*
 * Exercises the OAuth handler's sign-in, token refresh, validity check and logout against a
 * LoopbackApi server. Each test checks the request sent, the status or event string returned, and
 * what ends up in the stored login config and the static session info. NewHandler wraps an
 * OAuthentConsumer for the configured host and auth API version, or for an explicit base URL so
 * that one test can aim at a closed port. Tokens come from LoopbackApi.Jwt with an exp in the
 * future or the past. That exp decides whether CheckOAuthToken calls the refresh path at all.
 */
using BRADAZA.Core.Consts;
using BRADAZA.Core.Dtos.Authent;
using BRADAZA.Core.Helpers;
using BRADAZA.Core.HttpClientHelper.AuthHandler;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Bradaza.Tests.Core
{
    public class OAuthentHandlerTests
    {
        private static OAuthentHandler NewHandler(string baseUrl = null) =>
            new OAuthentHandler(new OAuthentConsumer(baseUrl ?? ConfigHelper.GetByKey("API_HOST"), ConfigHelper.GetByKey("AUTH_API_VERSION")));

        [Theory]
        [InlineData(200, "200", TokenEventArgs.TokenValid)]
        [InlineData(200, BradazaResponseCodeV2.LimitMaxDevice3, TokenEventArgs.LimitDevices)]
        [InlineData(200, "500", TokenEventArgs.TokenInvalid)]
        [InlineData(500, null, TokenEventArgs.TokenInvalid)]
        public async Task SignIn_ExchangesTheCodeAndStoresTheLogin(int status, string codeV2, string expected)
        {
            // Clears any stored login so the failing rows can assert that nothing was stored
            // afterwards.
            ConfigHelper.RemoveLoginConfig();
            // The channel URI is static session state that the login body carries. It is set here
            // so it can be checked in the request.
            UserSessionInfo.ChannelUri = "https://channel.test/1";
            var token = LoopbackApi.Jwt(3600);
            using var api = new LoopbackApi();
            // The 500 row gets an empty body. The other rows differ only in codev2, which alone
            // decides valid, device-limit or invalid while the HTTP status is 200.
            api.Reply = _ => (status, codeV2 == null ? "" :
                "{\"codev2\":\"" + codeV2 + "\",\"user_uuid\":\"u-1\",\"email\":\"a@b.c\",\"access_token\":\"" + token + "\",\"refresh_token\":\"r-1\"}");

            // The mode constant chooses the path segment of the login URL asserted below.
            Assert.Equal(expected, await NewHandler().GetBradazaToken("auth-code", AppConsts.COGNITO_MODE));

            var request = api.Requests.Single();
            Assert.Equal("/oauth/v1/cognito/endpoint/login", request.Path);
            var body = JObject.Parse(request.Body);
            Assert.Equal("auth-code", (string)body["code"]);
            // The uuid must equal what ConfigHelper derives on this host, and the device block
            // carries the machine name.
            Assert.Equal(ConfigHelper.GetDeviceUUId(), (string)body["uuid"]);
            Assert.Equal(System.Environment.MachineName, (string)body["device"]["device_name"]);
            Assert.Equal("https://channel.test/1", (string)body["channel_uri"]);
            var stored = ConfigHelper.GetStoreLoginInfo();
            // Only a valid sign-in stores the tokens and sets UserUId and Mode. A device-limit
            // code counts as a failure here and leaves no stored login.
            if (expected == TokenEventArgs.TokenValid)
            {
                Assert.Equal(("u-1", AppConsts.COGNITO_MODE), (UserSessionInfo.UserUId, UserSessionInfo.Mode));
                Assert.Equal((token, "r-1", "a@b.c"), (stored.AccessToken, stored.RefreshToken, stored.Email));
            }
            else
            {
                Assert.Null(stored);
            }
        }

        [Theory]
        [InlineData(200, TokenStatusEnum.Valid)]
        [InlineData(402, TokenStatusEnum.Valid)]
        [InlineData(400, TokenStatusEnum.InValid)]
        [InlineData(401, TokenStatusEnum.InValid)]
        [InlineData(403, TokenStatusEnum.InValid)]
        [InlineData(500, TokenStatusEnum.InValid)]
        public async Task KeepSession_RefreshesAnExpiredToken(int status, TokenStatusEnum expected)
        {
            var newToken = LoopbackApi.Jwt(3600);
            using var api = new LoopbackApi();
            // Every row gets the same body. Whether the new tokens are taken depends only on the
            // status.
            api.Reply = _ => (status, "{\"access_token\":\"" + newToken + "\",\"refresh_token\":\"r-2\"}");
            var handler = NewHandler();
            // This token expired a minute ago, so CheckOAuthToken must send the refresh before it
            // returns.
            handler.AccessToken = LoopbackApi.Jwt(-60);
            handler.RefreshToken = "r-1";
            string invalidEvent = null;
            bool licenseEvent = false;
            handler.TokenInvalidEvent += (s, e) => invalidEvent = e;
            handler.UpdateLicenseEvent += (s, e) => licenseEvent = true;

            // A 402 still counts as a refresh, with the tokens replaced, but it also raises
            // UpdateLicenseEvent. A 400, 401, 403 or 500 empties both tokens and raises
            // TokenInvalidEvent with TokenInvalid.
            Assert.Equal(expected, await handler.CheckOAuthToken(AppConsts.MZC_MODE));

            Assert.Equal("/oauth/v1/mzc/endpoint/refresh", api.Requests.Single().Path);
            Assert.Equal("r-1", (string)JObject.Parse(api.Requests[0].Body)["refresh_token"]);
            if (expected == TokenStatusEnum.Valid)
            {
                Assert.Equal((newToken, "r-2"), (handler.AccessToken, handler.RefreshToken));
                // A good refresh is also written to the stored login config, not only kept on the
                // handler.
                Assert.Equal(newToken, ConfigHelper.GetStoreLoginInfo().AccessToken);
                Assert.Null(invalidEvent);
            }
            else
            {
                Assert.Equal((string.Empty, string.Empty), (handler.AccessToken, handler.RefreshToken));
                Assert.Equal(TokenEventArgs.TokenInvalid, invalidEvent);
            }
            Assert.Equal(status == 402, licenseEvent);
        }

        [Fact]
        public async Task KeepSession_ForcedRefreshBeforeAnyAccessToken()
        {
            var newToken = LoopbackApi.Jwt(3600);
            using var api = new LoopbackApi();
            api.Reply = _ => (200, "{\"access_token\":\"" + newToken + "\",\"refresh_token\":\"r-2\"}");
            var handler = NewHandler();
            handler.RefreshToken = "r-1";

            // With no access token yet, forceRefreshToken still sends the stored refresh token and
            // takes the returned access token.
            Assert.Null(handler.GetAccessTokenValue());
            Assert.Equal(TokenStatusEnum.Valid, await handler.CheckOAuthToken(AppConsts.MZC_MODE, forceRefreshToken: true));
            Assert.Equal(newToken, handler.GetAccessTokenValue());
        }

        [Fact]
        public async Task KeepSession_UnreachableServerGivesNoNetwork()
        {
            // Nothing listens on loopback port 1, so the refresh cannot connect. That gives
            // NoNetwork and, unlike an error status, keeps the refresh token for a later try.
            var handler = NewHandler("http://127.0.0.1:1");
            handler.AccessToken = LoopbackApi.Jwt(-60);
            handler.RefreshToken = "r-1";

            Assert.Equal(TokenStatusEnum.NoNetwork, await handler.CheckOAuthToken(AppConsts.MZC_MODE));
            Assert.Equal("r-1", handler.RefreshToken);
        }

        [Theory]
        [InlineData(3600, TokenStatusEnum.Valid)]
        [InlineData(0, TokenStatusEnum.InValid)]
        public async Task CheckOAuthToken_LeavesAValidTokenAndRejectsAMalformedOne(int expiresIn, TokenStatusEnum expected)
        {
            using var api = new LoopbackApi();
            var handler = NewHandler();
            // The 0 row uses a string that is not a JWT. It is rejected and raises TokenInvalid,
            // while a live token passes, and in neither case is any request sent.
            handler.AccessToken = expiresIn == 0 ? "not-a-jwt" : LoopbackApi.Jwt(expiresIn);
            string invalidEvent = null;
            handler.TokenInvalidEvent += (s, e) => invalidEvent = e;

            Assert.Equal(expected, await handler.CheckOAuthToken(AppConsts.MZC_MODE));
            Assert.Empty(api.Requests);
            Assert.Equal(expected == TokenStatusEnum.InValid ? TokenEventArgs.TokenInvalid : null, invalidEvent);
        }

        [Fact]
        public async Task Logout_ForgetsTokensAndSession()
        {
            var handler = NewHandler();
            handler.AccessToken = LoopbackApi.Jwt(3600);
            handler.RefreshToken = "r-1";
            UserSessionInfo.Node_UUID = "node-1";

            // Logout clears both tokens and the static Node_UUID. With no tokens left, the next
            // check gives InValid.
            await handler.Logout();

            Assert.Equal((string.Empty, string.Empty, null), (handler.AccessToken, handler.RefreshToken, UserSessionInfo.Node_UUID));
            Assert.Equal(TokenStatusEnum.InValid, await handler.CheckOAuthToken(AppConsts.MZC_MODE));
        }
    }
}
