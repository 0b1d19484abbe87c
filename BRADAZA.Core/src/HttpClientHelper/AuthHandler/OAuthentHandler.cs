/*
 * Holds the access and refresh tokens in memory and keeps them usable. CheckOAuthToken classifies
 * the current access token; when it has expired, GetNewToken asks IOAuthentConsumer for new
 * tokens, maps the reply to a TokenStatusEnum, and saves valid tokens to disk with the session
 * fields. Refreshes run one at a time under _accessTokenLock, and their outcome is cached for five
 * seconds so that calls in that window share one result. Invalid or device-limited outcomes clear
 * the tokens and raise TokenInvalidEvent with a reason string; payment-required replies raise the
 * license or payment events.
 */
using BRADAZA.Core.Consts;
using BRADAZA.Core.Dtos;
using BRADAZA.Core.Dtos.Authent;
using BRADAZA.Core.Helpers;
using NLog;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace BRADAZA.Core.HttpClientHelper.AuthHandler
{
    /// <summary>
    /// AccessTime starts 30 seconds in the past, so the first GetNewToken call falls outside the
    /// five-second window and really refreshes instead of returning this default Valid.
    /// </summary>
    public class RefreshTokenResultCacheObj
    {
        public TokenStatusEnum TokenStatus { get; set; }
        public DateTime AccessTime { get; set; }
        public RefreshTokenResultCacheObj()
        {
            this.TokenStatus = TokenStatusEnum.Valid;
            this.AccessTime = FastDateTime.Now.AddSeconds(-30);
        }
    }

    public class OAuthentHandler : IOAuthentHandler
    {
        public event EventHandler<string> TokenInvalidEvent;
        public event EventHandler UpdateLicenseEvent;
        public event EventHandler PaymentRequiredNotiEvt;
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        private readonly IOAuthentConsumer _apiConsumer;

        //Flow token
        private SemaphoreSlim _refreshTokenLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Shared by the refresh in GetNewToken and by GetAccessTokenValue, so a reader using that
        /// method waits for a running refresh to finish.
        /// </summary>
        private readonly object _accessTokenLock = new object();

        private RefreshTokenResultCacheObj _refreshTokenResultCache = new RefreshTokenResultCacheObj();
        /// <summary>
        /// Example: a refresh stamped at t=0 s returns InValid; a call at t=3 s gets InValid from
        /// the cache without a request, and a call at t=6 s refreshes again.
        /// </summary>
        private TimeSpan _refreshTokenCacheTimeout = TimeSpan.FromSeconds(5);
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public OAuthentHandler(IOAuthentConsumer apiConsumer)
        {
            this._apiConsumer = apiConsumer;
        }

        /// <summary>
        /// Only Expired, or forceRefreshToken, leads to a network refresh; InValid raises
        /// TokenInvalidEvent here whatever triggerEvent says, and any other status is returned
        /// unchanged.
        /// </summary>
        public async Task<TokenStatusEnum> CheckOAuthToken(string mode, bool triggerEvent = true, bool forceRefreshToken = false)
        {
            TokenStatusEnum curTokenStatus = TokenHelper.CheckTokenStatus(AccessToken);
            if (curTokenStatus == TokenStatusEnum.Expired || forceRefreshToken)
            {
                return await GetNewToken(mode, triggerEvent);
            }
            else if (curTokenStatus == TokenStatusEnum.InValid)
            {
                if (TokenInvalidEvent != null)
                {
                    TokenInvalidEvent(this, TokenEventArgs.TokenInvalid);
                }
                
                return TokenStatusEnum.InValid;
            }
            return curTokenStatus;

        }

        /// <summary>
        /// Logs in with an auth code and returns a TokenEventArgs message rather than a token
        /// status: TokenValid, LimitDevices, TokenInvalid, or TokenException when the call throws.
        /// </summary>
        public async Task<string> GetBradazaToken(string authentCode, string mode)
        {
            var resultMsg = TokenEventArgs.TokenInvalid;
            string[] limitDeviceStatusV2 = new[] {
                                BradazaResponseCodeV2.LimitMaxDevice,
                                BradazaResponseCodeV2.LimitMaxDevice2,
                                BradazaResponseCodeV2.LimitMaxDevice3,
                                BradazaResponseCodeV2.LimitMaxDevice4 };

            try
            {
                var tokenInfo = await _apiConsumer.GetBradazaToken(authentCode, mode, UserSessionInfo.ChannelUri);
                // PaymentRequired counts as a success code, so such a login still stores its
                // tokens and afterwards raises PaymentRequiredNotiEvt.
                if (CheckStatusCodeValid(tokenInfo.CodeV2))
                {
                    // Session fields are set before SaveNewTokenInfo because it writes them to
                    // disk along with the tokens; reversing the order would persist the previous
                    // session's values.
                    UserSessionInfo.Email = tokenInfo.Email;
                    UserSessionInfo.Username = tokenInfo.Username;
                    UserSessionInfo.UserUId = tokenInfo.UserUId;
                    UserSessionInfo.Mode = mode;
                    UserSessionInfo.Node_UUID = tokenInfo.Node_UUID;
                    SaveNewTokenInfo(tokenInfo.AccessToken, tokenInfo.RefreshToken);
                    resultMsg = TokenEventArgs.TokenValid;
                    if (tokenInfo.CodeV2 == BradazaResponseCodeV2.PaymentRequired)
                    {
                        if (PaymentRequiredNotiEvt != null)
                            PaymentRequiredNotiEvt(null, null);
                    }
                }
                else
                {
                    //in case devices exceed max devices count
                    if (limitDeviceStatusV2.Contains(tokenInfo.CodeV2))
                    {
                        // Any of the four device-limit codes is reported as LimitDevices; every
                        // other failure code falls back to TokenInvalid.
                        resultMsg = TokenEventArgs.LimitDevices;
                    }
                    else
                    {
                        resultMsg = TokenEventArgs.TokenInvalid; 
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "[OAuthentHandler] Get Bradaza OAuth token occur an exception");
                resultMsg = TokenEventArgs.TokenException;
            }
            return resultMsg;
        }

        /// <summary>
        /// Returns the cached status when the last refresh began less than five seconds ago;
        /// otherwise it refreshes under the lock and caches the result.
        /// </summary>
        public async Task<TokenStatusEnum> GetNewToken(string mode, bool triggerEvent = true)
        {
            TokenStatusEnum tokenStatus;
            if (FastDateTime.Now - this._refreshTokenResultCache.AccessTime < _refreshTokenCacheTimeout)
            {
                logger.Info("[Trace][CheckOAuthToken] 143");
                tokenStatus = _refreshTokenResultCache.TokenStatus;
            }
            else
            {
                // Locks on a field of its own, since AccessToken may be null, empty or replaced
                // during the refresh.
                lock (_accessTokenLock)
                {
                    // AccessTime is stamped before the refresh runs, so the five-second window
                    // counts from its start.
                    _refreshTokenResultCache.AccessTime = FastDateTime.Now;
                    // A lock body cannot contain await, so the async refresh is run through
                    // RunSync and its result is taken synchronously while the lock is held.
                    tokenStatus = BRADAZA.Consts.GlobalUtilities.RunSync(() => ProcessRenewTokenResponse(mode, triggerEvent));
                    _refreshTokenResultCache.TokenStatus = tokenStatus;
                }
            }
            
            logger.Info("[Trace][RefreshToken] 4. Response from lock process: " + tokenStatus.ToString());
            // The status is already known; Task.FromResult only wraps it for the async signature.
            return await Task.FromResult(tokenStatus);
        }

        /// <summary>
        /// Calls the refresh endpoint and maps its reply to a TokenStatusEnum, starting from
        /// InValid so that unmatched statuses and unexpected exceptions end as InValid.
        /// </summary>
        private async Task<TokenStatusEnum> ProcessRenewTokenResponse(string mode, bool triggerEvent = true)
        {
            var tokenStatus = TokenStatusEnum.InValid;
            string[] limitDeviceStatusV2 = new[] {
                                BradazaResponseCodeV2.LimitMaxDevice,
                                BradazaResponseCodeV2.LimitMaxDevice2,
                                BradazaResponseCodeV2.LimitMaxDevice3,
                                BradazaResponseCodeV2.LimitMaxDevice4 };

            try
            {
                logger.Info("[Trace][CheckOAuthToken] 196");
                // Without a refresh token nothing is sent; the status stays InValid and
                // TokenInvalidEvent fires if triggerEvent is set.
                if (string.IsNullOrEmpty(RefreshToken))
                {
                    TriggerTokenInvalidEvent(triggerEvent, tokenStatus);
                    return tokenStatus;
                }
                var result = await _apiConsumer.GetNewAccessToken(mode, RefreshToken, UserSessionInfo.ChannelUri);
                logger.Info("[Trace][RefreshToken] 2. Response data:");
                logger.Info("[Trace][RefreshToken]: " + Utilities.SerializeObject(result) + " statusCode: " + result.StatusCode.ToString());

                // Status codes are tested before the device-limit codes, so a reply with 400, 401,
                // 403 or 500 is InValid even if its CodeV2 is a limit code.
                if (result.StatusCode == HttpStatusCode.BadRequest ||
                    result.StatusCode == HttpStatusCode.Unauthorized ||
                    result.StatusCode == HttpStatusCode.InternalServerError ||
                    result.StatusCode == HttpStatusCode.Forbidden)
                {
                    logger.Info("[Trace][Refresh token] Get token response invalid status");
                    tokenStatus = TokenStatusEnum.InValid;
                }
                else if (result.StatusCode == HttpStatusCode.OK ||
                    result.StatusCode == HttpStatusCode.PaymentRequired)
                {
                    // A 402 reply still carries usable tokens, so they are saved the same way as
                    // for 200 before UpdateLicenseEvent is raised.
                    SaveNewTokenInfo(result.AccessToken, result.RefreshToken);
                    tokenStatus = TokenStatusEnum.Valid;

                    //If payment required => update License status
                    if (result.StatusCode == HttpStatusCode.PaymentRequired)
                    {
                        if (UpdateLicenseEvent != null)
                            UpdateLicenseEvent(this, null);
                    }
                }
                else if(limitDeviceStatusV2.Contains(result.CodeV2))
                {
                    // Reached only for statuses outside the two lists above whose CodeV2 is one of
                    // the four device-limit codes.
                    tokenStatus = TokenStatusEnum.LimitDevices;
                }
                else if (result.StatusCode == HttpStatusCode.SeeOther)
                {
                    // SeeOther and Gone are the markers OAuthentConsumer sets for a DNS failure
                    // and for no network.
                    logger.Info("[Trace][Refresh token] 236 Error DNS");
                    tokenStatus = TokenStatusEnum.ErrorDNS;
                }
                else if(result.StatusCode == HttpStatusCode.Gone)
                {
                    tokenStatus = TokenStatusEnum.NoNetwork;
                }
            }
            catch (TaskCanceledException e)
            {
                // HttpClient reports a timeout as TaskCanceledException, so it is treated as no
                // network.
                logger.Error(e, "[Trace][RefreshToken] 230 Get new token error because task canceled");
                tokenStatus = TokenStatusEnum.NoNetwork;
            }
            catch (Exception e)
            {
                // Other exceptions are only logged, leaving the status InValid.
                logger.Error(e, "[Trace][RefreshToken] 279 Get new token occur an error");
            }
            logger.Info("[Trace][RefreshToken] 3. Extract refreshtoken response: ");
            logger.Info("[Trace][RefreshToken] 3.1. TokenStatus: " + tokenStatus.ToString());
            logger.Info("[Trace][RefreshToken] 3.1. TriggerEvent: " + triggerEvent.ToString());
            // Runs for every outcome except the early return above, which raises the event itself.
            TriggerTokenInvalidEvent(triggerEvent, tokenStatus);
            return tokenStatus;
        }

        /// <summary>
        /// Only InValid and LimitDevices act: they raise TokenInvalidEvent with the matching reason
        /// and clear both tokens in memory, without calling ConfigHelper. With enable false nothing
        /// happens, so the tokens are kept.
        /// </summary>
        private void TriggerTokenInvalidEvent(bool enable, TokenStatusEnum tokenStatus)
        {
            if (!enable) return;

            if (tokenStatus == TokenStatusEnum.InValid)
            {
                if (TokenInvalidEvent != null)
                {
                    TokenInvalidEvent(this, TokenEventArgs.TokenInvalid);
                }
                AccessToken = string.Empty;
                RefreshToken = string.Empty;
            }
            else if (tokenStatus == TokenStatusEnum.LimitDevices)
            {
                if (TokenInvalidEvent != null)
                {
                    TokenInvalidEvent(this, TokenEventArgs.LimitDevices);
                }
                logger.Info("[Trace] invalid token raise at 265");
                AccessToken = string.Empty;
                RefreshToken = string.Empty;
            }
        }

        /// <summary>
        /// Persists the tokens together with the session fields so the login survives a restart.
        /// Username is stored from the session's Username.
        /// </summary>
        private void SaveNewTokenInfo(string accessToken, string refreshToken)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;

            //update to hdd for next flow
            ConfigHelper.SaveLoginInfo(new LoginTokenStore()
            {
                AccessToken = AccessToken,
                RefreshToken = RefreshToken,
                Email = UserSessionInfo.Email,
                Mode = UserSessionInfo.Mode,
                Username = UserSessionInfo.Username,
                UserUId = UserSessionInfo.UserUId,
                Node_UUID = UserSessionInfo.Node_UUID,
                ChannelUri = UserSessionInfo.ChannelUri,
                CreatedAtChannelUri = UserSessionInfo.ChannelUriCreated,
                LicenseStatus = UserSessionInfo.LicenseStatus
            });
        }

        /// <summary>
        /// Membership is tested by string equality; a null or unlisted code returns false.
        /// </summary>
        private bool CheckStatusCodeValid(string statusCode)
        {
            string[] successStatusArr = new[] {
                BradazaResponseCodeV2.Success,
                BradazaResponseCodeV2.Success2,
                BradazaResponseCodeV2.Success3,
                BradazaResponseCodeV2.Success4,
                BradazaResponseCodeV2.Success5,
                BradazaResponseCodeV2.Success6,
                BradazaResponseCodeV2.PaymentRequired
            };
            return successStatusArr.Contains(statusCode);
        }

        /// <summary>
        /// Raises the invalid-token event without clearing the tokens, unlike
        /// TriggerTokenInvalidEvent.
        /// </summary>
        public void TriggerInvalidTokenEvent()
        {
            if (TokenInvalidEvent != null)
            {
                TokenInvalidEvent(this, TokenEventArgs.TokenInvalid);
            }
        }

        /// <summary>
        /// Reads under _accessTokenLock, so during a refresh it waits until the refresh has
        /// finished; reading the AccessToken property directly takes no lock.
        /// </summary>
        public string GetAccessTokenValue()
        {
            lock (_accessTokenLock)
            {
                return AccessToken;
            }
        }

        /// <summary>
        /// The stored login is removed by the caller; this clears what is held in memory.
        /// </summary>
        public Task Logout()
        {
            // ChannelUri and ChannelUriCreated in the session are left as they are.
            AccessToken = string.Empty;
            RefreshToken = string.Empty;
            UserSessionInfo.Email = null;
            UserSessionInfo.Username = null;
            UserSessionInfo.UserUId = null;
            UserSessionInfo.Mode = null;
            UserSessionInfo.Node_UUID = null;
            UserSessionInfo.LicenseStatus = null;
            return Task.CompletedTask;
        }
    }
}
