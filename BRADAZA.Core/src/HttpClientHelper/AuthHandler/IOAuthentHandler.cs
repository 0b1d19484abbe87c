/*
 * Contract for an object that keeps the current access and refresh tokens and obtains them from an
 * authorization code. It checks them, returning a TokenStatusEnum, and raises events for invalid
 * tokens, license updates and payment notices.
 */
using BRADAZA.Core.Consts;
using System;
using System.Threading.Tasks;

namespace BRADAZA.Core.HttpClientHelper.AuthHandler
{
    public interface IOAuthentHandler
    {
        string AccessToken { get; set; }
        string RefreshToken { get; set; }

        event EventHandler<string> TokenInvalidEvent;
        event EventHandler UpdateLicenseEvent;
        event EventHandler PaymentRequiredNotiEvt;
        Task<string> GetBradazaToken(string authentCode, string mode);
        Task<TokenStatusEnum> CheckOAuthToken(string mode, bool triggerEvent = true, bool forceRefreshToken = false);

        void TriggerInvalidTokenEvent();

        string GetAccessTokenValue();

        /// <summary>
        /// Forgets the tokens and the session fields of the signed-in user.
        /// </summary>
        Task Logout();
    }
}
