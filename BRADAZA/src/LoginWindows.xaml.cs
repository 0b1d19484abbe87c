using BRADAZA.Core.Consts;
using BRADAZA.Core.Dtos;
using BRADAZA.Core.Dtos.Authent;
using BRADAZA.Core.HttpClientHelper.AuthHandler;
using BRADAZA.DeviceInsight;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NLog;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Interop;

namespace BRADAZA
{
    /// <summary>
    /// Interaction logic for LoginWindows.xaml
    /// </summary>
    public partial class LoginWindows : Window
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IOAuthentHandler _authentHandler;
        /// <summary>
        /// Raised only by GetBradazaTokenAndNavigateAsync, carrying "home" or "limit_device", just
        /// before the window closes.
        /// </summary>
        public event EventHandler<string> OnLoginSuccess;
        /// <summary>
        /// Compared with AppConsts.MZC_MODE and COGNITO_MODE. Any other value gets the second login
        /// URL and the 80% zoom, and neither handler ever captures a code for it.
        /// </summary>
        public string LoginMode;

        // System command message and the move command it carries
        private const int WM_SYSCOMMAND = 0x112;
        /// <summary>
        /// The system uses the low four bits of the command, so WndProc masks them off before
        /// comparing.
        /// </summary>
        private const int SC_MOVE = 0xF010;

        // Capture the window Proc so that we can look for WM_SYSCOMMAND
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The mask sends variants of the move command down the same path; for example a wParam
            // of 0xF012 becomes 0xF010. Every other message leaves handled false and passes
            // through untouched.
            if ((msg == WM_SYSCOMMAND) && ((wParam.ToInt32() & 0xFFF0) == SC_MOVE))
            {
                // Just mark handled and proceed. If we don't mark
                // it handled the window will move.
                handled = true;
            }
            return IntPtr.Zero;
        }

        // Configure the source on initialization
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // A hook can only be added once the HWND exists, which is why this runs from
            // SourceInitialized rather than from the constructor.
            WindowInteropHelper wih = new WindowInteropHelper(this);
            HwndSource hs = HwndSource.FromHwnd(wih.Handle);
            hs.AddHook(new HwndSourceHook(WndProc));
        }

        public LoginWindows()
        {
            InitializeComponent();
            // Runs only up to its first await and returns, so the rest of the browser setup
            // finishes later on the UI thread.
            InitWebView();
            // GetRequiredService throws if no IOAuthentHandler is registered with the host.
            this._authentHandler = App.AppHost.Services.GetRequiredService<IOAuthentHandler>();
            // Setup interception of WM_SYSCOMMAND
            SourceInitialized += Window_SourceInitialized;
        }

        /// <summary>
        /// An explicit environment places the browser's cookies and cache in a chosen user data
        /// folder. Every window that uses the default folder shares it, so a sign-in session
        /// survives between openings until ClearBrowerDataAsync wipes it.
        /// </summary>
        public async Task InitializeCoreWebView2Async(WebView2 wv, string userDataFolder = null)
        {
            // Prepare the environment options
            CoreWebView2EnvironmentOptions environmentOptions = null;
            CoreWebView2Environment environment = null;

            // Check if a user data folder is specified; if not, create one in a temporary path
            if (string.IsNullOrEmpty(userDataFolder))
            {
                // For an executing assembly named X, this gives the folder X inside the user's
                // temp directory.
                userDataFolder = Path.Combine(Path.GetTempPath(), Assembly.GetExecutingAssembly().GetName().Name);
            }

            // Create the CoreWebView2 environment
            environment = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: userDataFolder,
                options: environmentOptions
            );

            // Ensure CoreWebView2 is initialized in the given WebView2 instance
            await wv.EnsureCoreWebView2Async(environment);
        }

        private async void InitWebView()
        {
            // CoreWebView2 is null until this completes, so every later line in this method
            // depends on it.
            await InitializeCoreWebView2Async(this.loginWebView);

            // Filter for the login site's URLs
            string uriFilter = "https://*ixtanix.com/*";

            // Add a filter for document requests
            this.loginWebView.CoreWebView2.AddWebResourceRequestedFilter(uriFilter, CoreWebView2WebResourceContext.Document);

            // This event fires only for top-level document requests that match the filter above.
            // The MZC check therefore sees page loads on that domain, never scripts or images.
            this.loginWebView.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;

            loginWebView.CoreWebView2.NavigationStarting += OnCoreWebView2NavigationStarting;
            loginWebView.CoreWebView2.HistoryChanged += CoreWebView2_HistoryChanged;
            // Attached on the WPF control rather than on CoreWebView2, so the sender is the
            // WebView2 that WebView2_NavigationCompleted casts.
            this.loginWebView.NavigationCompleted += WebView2_NavigationCompleted;

            AppConfigDto appConfig = App.AppHost.Services.GetRequiredService<AppConfigDto>();

            // Both addresses ask for response_type=code and use ApiHostName plus the mode's
            // redirect path as redirect_uri. Only the second address also asks for the email,
            // openid, phone and profile scopes.
            string loginUrl = LoginMode == AppConsts.MZC_MODE ?
                appConfig.IxtanixAccountHostName + "/oauth2/authorize?client_id=" + appConfig.IxtanixAccountClientId + "&redirect_uri=" + appConfig.ApiHostName + appConfig.IxtanixAccountRedirectPath + "&response_type=code"
                : appConfig.CognitoHostName + "/login?client_id=" + appConfig.CognitoClientId + "&response_type=code&scope=email+openid+phone+profile&redirect_uri=" + appConfig.ApiHostName + appConfig.CognitoRedirectPath;

            // With no username in the session, data left by an earlier account is wiped so the
            // page starts empty; a remembered user keeps the browser session.
            if (string.IsNullOrEmpty(UserSessionInfo.Username))
            {
                await ClearBrowerDataAsync();
            }

            this.txtAddress.Text = loginUrl;
            loginWebView.CoreWebView2.Navigate(loginUrl);
        }

        private void CoreWebView2_HistoryChanged(object sender, object e)
        {
            // Keeps the back and forward buttons in step with the browser history after each
            // change.
            this.btnBack.IsEnabled = loginWebView.CoreWebView2.CanGoBack;
            this.btnNext.IsEnabled = loginWebView.CoreWebView2.CanGoForward;
        }

        private void OnCoreWebView2NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Moves the work onto the UI thread because it touches buttons and the WebView. Invoke
            // returns once the lambda reaches its first await, so the token exchange continues
            // after the navigation event has returned.
            this.Dispatcher.Invoke(async () =>
            {
                try
                {
                    btnReload.IsEnabled = false;
                    if (LoginMode == AppConsts.COGNITO_MODE)
                    {
                        string uri = e.Uri.ToString();
                        if (System.Text.RegularExpressions.Regex.IsMatch(uri, @"^bradaza\://.*callback.link/login\?status_code=200&codev2=200OA300&role=folk&code=.*"))
                        {
                            string code = GetQueryParamByKey(new Uri(uri), "code");
                            // Stop keeps the browser from going on to the custom-scheme callback
                            // while the code is exchanged.
                            this.loginWebView.Stop();
                            await GetBradazaTokenAndNavigateAsync(code);
                        }
                    }
                }catch(Exception ex)
                {
                    // On failure this path only logs, and the page stays as it is.
                    logger.Error(ex, "Login webviewer grab login cognito mode error: ");
                }
                
            });
        }

        private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            this.Dispatcher.Invoke(async () =>
            {
                try
                {
                    if (LoginMode == AppConsts.MZC_MODE)
                    {
                        string uri = e.Request.Uri.ToString();
                        // Matches document requests to an oauth/…/login path that carry a code
                        // parameter. The filter has already limited requests to the login domain.
                        if (System.Text.RegularExpressions.Regex.IsMatch(uri, @"^https\://.*bradaza.cloud.ixtanix.com/oauth/.*/login.*code=.*"))
                        {
                            string code = GetQueryParamByKey(new Uri(uri), "code");
                            this.loginWebView.Stop();
                            await GetBradazaTokenAndNavigateAsync(code);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Unlike the COGNITO path, a failure here also wipes browsing data and
                    // reloads, so the user starts over.
                    logger.Error(ex, "Login webviewer grab login MZC mode error: ");
                    await ClearBrowerDataAsync();
                    loginWebView.Reload();
                }
               
            });
        }

        private async Task GetBradazaTokenAndNavigateAsync(string authCode)
        {
            // The returned string is matched against TokenEventArgs constants, so only an exact
            // match counts as success.
            string responseMsg = await _authentHandler.GetBradazaToken(authCode, LoginMode);

            string pageRedirect = string.Empty;
            // response message
            if (responseMsg == TokenEventArgs.TokenValid)
            {
                pageRedirect = "home";
            }
            else if (responseMsg == TokenEventArgs.LimitDevices)
            {
                // A device limit still ends the sign-in: the window raises OnLoginSuccess with
                // "limit_device" and closes. The browser data is cleared first so the next attempt
                // starts fresh.
                pageRedirect = "limit_device";
                await ClearBrowerDataAsync();
            }
            else
            {
                // Any other response restarts the login page without raising an event.
                await ClearBrowerDataAsync();
                loginWebView.Reload();
                return;
            }

            if (!string.IsNullOrEmpty(pageRedirect))
            {
                // Runs in the background, apart from the window, and sends the UDP request about
                // 5, 10 and 15 seconds after login. It uses the UserUId and Node_UUID values that
                // UserSessionInfo holds when the task starts.
                _ = Task.Run(async () =>
                {
                    UdpRequestHandler udpRequest = new UdpRequestHandler(UserSessionInfo.UserUId, UserSessionInfo.Node_UUID);
                    await Task.Delay(5000);
                    udpRequest.UdpSend();
                    UdpRequestHandler.BetaEnvLog($"[UDP_Request][LoginSuccess] sent UDP request 1st times");
                    await Task.Delay(5000);
                    udpRequest.UdpSend();
                    UdpRequestHandler.BetaEnvLog($"[UDP_Request][LoginSuccess] sent UDP request 2nd times");
                    await Task.Delay(5000);
                    udpRequest.UdpSend();
                    UdpRequestHandler.BetaEnvLog($"[UDP_Request][LoginSuccess] sent UDP request 3rd times");
                });

                //This routine is used to raise event for login
                OnLoginSuccess.Invoke(this, pageRedirect);
                // The event is raised before Close, so subscribers run while the window and its
                // WebView still exist.
                this.Close();
            }
        }

        private string GetQueryParamByKey(Uri uri, string key)
        {
            // ParseQueryString decodes percent-encoding. If the key appears more than once, Get
            // joins the values with commas.
            return HttpUtility.ParseQueryString(uri.Query).Get(key);
        }

        private async Task ClearBrowerDataAsync()
        {
            // Clears the whole profile, which lives in the shared user data folder, so every
            // window using that folder is affected.
            await this.loginWebView.CoreWebView2.Profile.ClearBrowsingDataAsync();
        }

        private async void WebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Navigation start disables Reload, and this turns it back on whether or not the load
            // succeeded.
            this.btnReload.IsEnabled = true;

            if (e.IsSuccess)
            {
                // The injected style does not persist between page loads, so the script runs after
                // every successful navigation. It keeps the body scrollable with hidden scrollbars
                // and zooms to 100% in COGNITO_MODE and 80% otherwise.
                string zoomRatio = LoginMode == AppConsts.COGNITO_MODE ? "100%" : "80%";
                await ((WebView2)sender).ExecuteScriptAsync(
@"document.querySelector('body').style.overflow='scroll';
                                                        var style=document.createElement('style');
                                                        style.type='text/css';
                                                        style.innerHTML='::-webkit-scrollbar{display:none}';
                                                        document.getElementsByTagName('body')[0].appendChild(style);
                                                        document.body.style.zoom = '" + zoomRatio + "'");
            }
        }

        private void OnBack(object sender, RoutedEventArgs e)
        {
            this.loginWebView.GoBack();
        }

        private void OnNext(object sender, RoutedEventArgs e)
        {
            this.loginWebView.GoForward();
        }

        private void OnReload(object sender, RoutedEventArgs e)
        {
            this.loginWebView.Reload();
        }
    }
}
