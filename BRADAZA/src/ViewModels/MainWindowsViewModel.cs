/*
 * Runs the main window's page navigation by keeping one page view model per page id and swapping
 * CurrentPageViewModel whenever a page raises ViewChanged. On construction it shows a welcome
 * page, then on a background task it refreshes the WNS channel, reads the stored login and checks
 * the OAuth token to pick the login, limit-device or home page. Reaching home with a network and a
 * non-empty license status outside the grey list starts packet capture on the proxy. An
 * invalid-token event from the auth handler clears the stored login, the session globals and the
 * tokens, stops the proxy and shows login or limit_device, at most once per five seconds.
 */
using BRADAZA.Consts;
using BRADAZA.Core.Consts;
using BRADAZA.Core.Dtos;
using BRADAZA.Core.Dtos.Authent;
using BRADAZA.Core.Helpers;
using BRADAZA.Core.HttpClientHelper.AuthHandler;
using BRADAZA.Core.HttpClientHelper.Main;
using BRADAZA.EventHandling;
using BRADAZA.Monitor.Proxy;
using BRADAZA.Notification;
using EventArgs = System.EventArgs;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BRADAZA.ViewModels
{
    public class MainWindowsViewModel : BaseViewModel
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Cache of page view models keyed by "home", "login_process", "login" and "limit_device";
        /// OnViewChange is subscribed to an entry's ViewChanged when the entry is added, so later
        /// lookups reuse the page without subscribing again.
        /// </summary>
        private readonly Dictionary<string, IPageViewModel> _pageViewModels = new Dictionary<string, IPageViewModel>();

        private IPageViewModel _pageViewModel;
        public IPageViewModel CurrentPageViewModel
        {
            get => _pageViewModel;
            set
            {
                _pageViewModel = value;
                OnPropertyChanged(nameof(CurrentPageViewModel));
            }
        }

        private readonly IBradazaApiConsumer _bradazaApiConsumer;

        private readonly object _invalidTokenLock = new object();

        /// <summary>
        /// Time the last invalid-token event was acted on; null until the first one, and used to
        /// drop repeats within five seconds.
        /// </summary>
        private DateTime? _invalidTokenTimeLastTime;

        /// <summary>
        /// Raised with "renew_token_fail" just before the invalid-token handler navigates away.
        /// </summary>
        public event EventHandler<string> RenewTokenFailEvt;

        /// <summary>
        /// isFromStartUp true means the start check never adds the one-second pause and never
        /// resets the page to welcome again.
        /// </summary>
        public MainWindowsViewModel(bool isFromStartUp)
        {
            _bradazaApiConsumer = App.AppHost.Services.GetService<IBradazaApiConsumer>();

            // The start page is chosen on a background task so the constructor can return at once
            // with the welcome page; OnViewChange is then called from that task, not from the
            // constructor's thread. The welcome page is set first, so the task's navigation wins.
            CurrentPageViewModel = new WelcomeViewModel();
            Task.Run(async () =>
            {
                // Item1 is the page to show and Item2 says whether to pause before showing it.
                var startForm = await GetBoostrapForm(isFromStartUp);

                // Item2 is true only when not started from startup and the page is login or
                // limit_device, e.g. a resumed session with an invalid token waits one second
                // before login.
                if (startForm.Item2)
                {
                    await Task.Delay(1000);
                }

                PageEventArgsData e = new PageEventArgsData()
                {
                    PageId = startForm.Item1.PageId,
                    Data = startForm.Item1.NavigateData
                };
                OnViewChange(this, new EventArgs<PageEventArgsData>(e));
            }).ContinueWith(t =>
            {
                // A failed start check falls back to the login page, as an invalid token does.
                logger.Error(t.Exception, "[Trace] Choose start page occur an error");
                OnViewChange(this, new EventArgs<PageEventArgsData>(new PageEventArgsData() { PageId = "login" }));
            }, TaskContinuationOptions.OnlyOnFaulted);

            // Subscribes once per instance to the auth handler's invalid-token event.
            OAuthTokenInvalidHandler();

            #region Payment request required
            var authentHandler = App.AppHost.Services.GetService<IOAuthentHandler>();
            // Only shows a toast; it neither navigates nor stops capture.
            authentHandler.PaymentRequiredNotiEvt += (object? sender, EventArgs evtArg) =>
            {
                ToastHelper.ShowToastMessage("Bradaza license has expired.");
            };
            #endregion
        }

        /// <summary>
        /// Refreshes the WNS channel if it is missing or expired, checks the stored token without
        /// forcing a refresh, then picks and caches the page; InValid or no stored login gives
        /// login, LimitDevices gives limit_device, any other status gives home.
        /// </summary>
        async Task<Tuple<IPageViewModel, bool>> GetBoostrapForm(bool isFromStartUp)
        {
            var shouldBeWaitSplashScreen = true;

            if (!isFromStartUp)
            {
                // Runs on the background task's thread, so the property change is raised from
                // there.
                CurrentPageViewModel = new WelcomeViewModel();
            }
            var authentHandler = App.AppHost.Services.GetRequiredService<IOAuthentHandler>();
            var status = TokenStatusEnum.InValid;

            var loginInfo = ConfigHelper.GetStoreLoginInfo();

            if (string.IsNullOrEmpty(UserSessionInfo.ChannelUri)
                || WnsChannel.IsChannelUriExpired(UserSessionInfo.ChannelUriCreated))
            {
                logger.Info("[Trace] [WNS] 107");
                await WnsChannel.GetWnsChannelUriAsync();
            }

            logger.Info($"[Trace] [WNS] 110: {UserSessionInfo.ChannelUri}");

            if (loginInfo != null)
            {
                // Session globals and tokens are loaded from the store before the check, since
                // CheckOAuthToken works with the handler's tokens.
                BindAuthentResultToGlobalVariable(loginInfo, authentHandler);
                logger.Info("[Trace][CheckOAuthToken] 116");
                status = await authentHandler.CheckOAuthToken(loginInfo.Mode, triggerEvent: false, forceRefreshToken: false);
            }

            IPageViewModel pageViewModel;

            if (loginInfo == null || status == TokenStatusEnum.InValid)
            {
                // Replaces the stored values in the globals and tokens with those of a fresh
                // LoginTokenStore, so nothing from the rejected login stays in use.
                BindAuthentResultToGlobalVariable(new LoginTokenStore(), authentHandler);

                var loginViewModel = new LoginViewModel();
                _pageViewModels["login"] = loginViewModel;
                pageViewModel = loginViewModel;
            }
            else if (status == TokenStatusEnum.LimitDevices)
            {
                logger.Info($"[Trace] 147 tokenStatus: {status}");
                BindAuthentResultToGlobalVariable(new LoginTokenStore(), authentHandler);

                var limitDevice = new LimitDevicesViewModel();
                _pageViewModels["limit_device"] = limitDevice;
                pageViewModel = limitDevice;
            }
            else
            {
                logger.Info($"[Trace] 153 tokenStatus: {status}");
                var homeViewModel = new HomeViewModel();
                _pageViewModels["home"] = homeViewModel;
                pageViewModel = homeViewModel;
                // Home is shown without the splash pause.
                shouldBeWaitSplashScreen = false;

                if (Utilities.IsNetworkAvailable())
                {
                    logger.Info($"[Trace] 164 tokenStatus: {status}");
                    var license = await _bradazaApiConsumer.GetLicense();
                    if (license is not null)
                    {
                        UserSessionInfo.LicenseStatus = license.Status;
                    }
                    logger.Info($"[Trace] 170 license status: {UserSessionInfo.LicenseStatus}");

                    // The status is normalized before it is looked up in the grey list, so capture
                    // starts only for statuses outside it.
                    if (!string.IsNullOrEmpty(UserSessionInfo.LicenseStatus)
                        && !LicenseConst.GetLicenseStatusGrey.Contains(UserSessionInfo.LicenseStatus.NormalizeText()))
                    {
                        var bradazaProxy = App.AppHost.Services.GetRequiredService<BradazaProxy>();
                        bradazaProxy.StartCapturePacket(true);
                    }
                }
            }

            // Subscribed here because OnViewChange skips subscribing for keys already in the
            // cache.
            pageViewModel.ViewChanged += OnViewChange;
            // From startup the pause is always off, whatever page was chosen.
            shouldBeWaitSplashScreen = isFromStartUp ? false : shouldBeWaitSplashScreen;
            return new Tuple<IPageViewModel, bool>(pageViewModel, shouldBeWaitSplashScreen);
        }

        private void BindAuthentResultToGlobalVariable(LoginTokenStore loginInfo, IOAuthentHandler oauthHandler)
        {
            UserSessionInfo.Email = loginInfo.Email;
            UserSessionInfo.Username = loginInfo.Username;
            UserSessionInfo.UserUId = loginInfo.UserUId;
            UserSessionInfo.Mode = loginInfo.Mode;
            UserSessionInfo.Node_UUID = loginInfo.Node_UUID;
            UserSessionInfo.LicenseStatus = loginInfo.LicenseStatus;
            oauthHandler.AccessToken = loginInfo.AccessToken;
            oauthHandler.RefreshToken = loginInfo.RefreshToken;
        }

        /// <summary>
        /// pageId must be one of the four ids in the switch; any other id leaves no cache entry, so
        /// the indexer below throws KeyNotFoundException.
        /// </summary>
        private void OnViewChange(object sender, EventArgs<PageEventArgsData> data)
        {
            string pageId = data.Value.PageId;

            if (!_pageViewModels.ContainsKey(pageId))
            {
                switch (pageId)
                {
                    case "home":
                        _pageViewModels[pageId] = new HomeViewModel();
                        break;
                    case "login_process":
                        _pageViewModels[pageId] = new LoginProcessViewModel();
                        break;
                    case "login":
                        _pageViewModels[pageId] = new LoginViewModel();
                        break;
                    case "limit_device":
                        _pageViewModels[pageId] = new LimitDevicesViewModel();
                        break;
                }

                _pageViewModels[pageId].ViewChanged += OnViewChange;
            }

            IPageViewModel viewModel = _pageViewModels[pageId];
            // Navigation data is set on every visit, including when a cached page is reused.
            viewModel.NavigateData = data.Value.Data;

            // The license is fetched only when the session has no status yet, e.g. after the
            // globals were emptied on a failed token.
            if (pageId == "home" && Utilities.IsNetworkAvailable()
                && string.IsNullOrEmpty(UserSessionInfo.LicenseStatus))
            {
                // RunSync makes the caller wait for GetLicense before the page is switched.
                var license = GlobalUtilities.RunSync(() => _bradazaApiConsumer.GetLicense());

                if (license is not null)
                {
                    UserSessionInfo.LicenseStatus = license.Status;
                }
                logger.Info($"[Trace] 228 license: {UserSessionInfo.LicenseStatus}");

                // If GetLicense returned null the status is still empty here, so capture does not
                // start.
                if (!string.IsNullOrEmpty(UserSessionInfo.LicenseStatus)
                    && !LicenseConst.GetLicenseStatusGrey.Contains(license?.Status.NormalizeText()))
                {
                    var bradazaProxy = App.AppHost.Services.GetRequiredService<BradazaProxy>();
                    bradazaProxy.StartCapturePacket(true);
                }
            }

            // Setting the property raises PropertyChanged, which updates the shown page.
            CurrentPageViewModel = viewModel;
        }

        private void OAuthTokenInvalidHandler()
        {
            var oAuthentHandler = App.AppHost.Services.GetRequiredService<IOAuthentHandler>();
            oAuthentHandler.TokenInvalidEvent += (object? sender, string tokenEvtType) =>
            {
                // The lock serializes events raised from several threads so only one of them
                // clears the session and navigates.
                lock (_invalidTokenLock)
                {
                    // Example: events at 0s and 3s handle only the first; one at 6s is handled
                    // again.
                    if (_invalidTokenTimeLastTime != null
                        && FastDateTime.Now - _invalidTokenTimeLastTime < TimeSpan.FromSeconds(5))
                    {
                        return;
                    }
                    else
                    {
                        // The time is stored before the page check below, so an event dropped for
                        // being already on the target page still starts the five-second window.
                        _invalidTokenTimeLastTime = FastDateTime.Now;

                        logger.Info($"[Trace][InvalidToken] Stop application due invalid oauth token");
                        // Removing the stored login makes the next start check find no login and
                        // choose the login page.
                        ConfigHelper.RemoveLoginConfig();
                        UserSessionInfo.Email = string.Empty;
                        UserSessionInfo.Username = string.Empty;
                        UserSessionInfo.UserUId = string.Empty;
                        UserSessionInfo.LicenseStatus = string.Empty;
                        oAuthentHandler.RefreshToken = string.Empty;
                        oAuthentHandler.AccessToken = string.Empty;
                        StopServices();

                        // process for navigate login form.
                        string pageId = "login";

                        if (tokenEvtType == TokenEventArgs.LimitDevices)
                        {
                            pageId = "limit_device";
                        }
                        else
                        {
                            pageId = "login";
                        }

                        // When already on the target page, neither RenewTokenFailEvt nor
                        // navigation happens.
                        if (this.CurrentPageViewModel.PageId == pageId)
                        {
                            return;
                        }

                        PageEventArgsData evtDat = new PageEventArgsData() { PageId = pageId };
                        // Listeners hear of the failure before the page changes.
                        RenewTokenFailEvt?.Invoke(this, "renew_token_fail");
                        OnViewChange(this, new EventArgs<PageEventArgsData>(evtDat));
                    }
                }
            };
        }

        /// <summary>
        /// Called after sign-out (the auth handler's Logout has cleared the tokens and session
        /// globals): stops capture and shows the login page.
        /// </summary>
        public void ResetContext()
        {
            StopServices();
            OnViewChange(this, new EventArgs<PageEventArgsData>(new PageEventArgsData() { PageId = "login" }));
        }

        /// <summary>
        /// Stops the proxy's capture; used on invalid tokens and on sign-out.
        /// </summary>
        private void StopServices()
        {
            var bradazaProxy = App.AppHost.Services.GetService<BradazaProxy>();
            bradazaProxy.Stop();
        }
    }

    /// <summary>
    /// Page shown while the start check runs; it is never put in the cache or subscribed, so it
    /// cannot request navigation here.
    /// </summary>
    public class WelcomeViewModel : BaseViewModel, IPageViewModel
    {
        public WelcomeViewModel()
        {
        }
    }
}
