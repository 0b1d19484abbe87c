/*
 * Drives the home screen: it shows the license status, the count of scanned sessions and a chart
 * of threat counts per time bucket, and it starts or stops the local proxy capture and its timers
 * according to license and network state. The constructor resolves services, wires the license,
 * window-open and network events, seeds the chart series and calls StartProxyServer.
 * StartProxyServer loads stored threat counts and the license in parallel, then calls
 * ActiveServiceByLicenseAsync. That call depends on _isActive, which only GetLicensStatusAsync
 * sets, so a license fetch must come before it. Proxy events update ScannedSession and the
 * in-memory chart buckets, and a 5-second timer rebuilds the buckets from the database when the
 * current time bucket is missing.
 */
using BRADAZA.Consts;
using BRADAZA.Core.Consts;
using BRADAZA.Core.Dtos;
using BRADAZA.Core.Dtos.Authent;
using BRADAZA.Core.HttpClientHelper.AuthHandler;
using BRADAZA.Core.HttpClientHelper.Main;
using BRADAZA.Core.Helpers;
using BRADAZA.DeviceInsight;
using BRADAZA.Monitor.Database;
using BRADAZA.Monitor.Proxy;
using BRADAZA.Monitor.SysLogHelper;
using BRADAZA.Notification;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Defaults;
using Card = MaterialDesignThemes.Wpf.Card;
using Image = System.Windows.Controls.Image;

namespace BRADAZA.UserControls
{
    /// <summary>
    /// Interaction logic for HomeControl.xaml
    /// </summary>
    public partial class HomeControl : UserControl, INotifyPropertyChanged
    {
        private readonly IBradazaApiConsumer _bradazaApiConsumer;
        private readonly SystemLogMonitor _sysLogMonitor;
        private readonly IOAuthentHandler _oauthentHandler;
        private readonly BradazaProxy _bradazaProxy;
        /// <summary>
        /// Backing value for ScannedSession. It is written only through the property, so bindings
        /// get a change notification.
        /// </summary>
        private int _scannedSession = 0;
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly string COLOR_DEFAULT = "#3C9F00";
        private static readonly string CHART_COLOR_EXPIRED = "#E83F00";
        /// <summary>
        /// Brush for the plan status label. GetLicensStatusAsync replaces it with grey for grey
        /// statuses and with the default green for normal ones.
        /// </summary>
        private System.Windows.Media.SolidColorBrush COLOR_STATUS = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(COLOR_DEFAULT);
        /// <summary>
        /// Holds TotalHits and the EventTrendChart buckets the chart is drawn from.
        /// ReInitThreatChart replaces the whole object, so handlers read this field fresh each time
        /// and keep no copy of it.
        /// </summary>
        private InspectSummaryDto _threatDetectCache;
        /// <summary>
        /// Written only by GetLicensStatusAsync: true unless the normalized license status is in
        /// the grey list. When it is false, ActiveServiceByLicenseAsync stops the service instead
        /// of starting it.
        /// </summary>
        private bool _isActive = false;
        /// <summary>
        /// Hex colour string, turned into a brush each time the chart stroke is set.
        /// </summary>
        private string _chartStrokeColor = COLOR_DEFAULT;
        /// <summary>
        /// Timers that StopTimerJob disposes together. In this code only the 20-minute system-log
        /// timer is added here. The chart timer and the token-check timer are kept outside it.
        /// </summary>
        private List<System.Timers.Timer> _appJobs;
        /// <summary>
        /// The one token-check timer, kept outside _appJobs so a network-down stop leaves it
        /// running. Static, as the proxy it restarts is one for the app: each activation, on this or
        /// a later home page, replaces the last one.
        /// </summary>
        private static System.Timers.Timer _authTokenCheck;
        /// <summary>
        /// Throttles the license-expired toast to one per 30 minutes. It starts 30 minutes in the
        /// past so the first event shows at once. Example: a toast at 10:00 makes an event at 10:20
        /// skip it, and an event at 10:31 shows it again.
        /// </summary>
        private DateTime CheckAccessTokenPaymentRequiredExpiredTime = DateTime.Now.AddMinutes(-30);
        /// <summary>
        /// One point per trend bucket, with X as the bucket index and Y as its count. The XAML
        /// reaches it through DataContext.
        /// </summary>
        public ChartValues<ObservablePoint> ThreatSeries { get; set; }
        private object dataMapper;
        /// <summary>
        /// Tells the chart to plot each ObservablePoint by its X and Y. Setting it raises
        /// PropertyChanged so a binding made earlier picks it up.
        /// </summary>
        public object DataMapper
        {
            get => dataMapper;
            set
            {
                dataMapper = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Updated from proxy events through OnSessionIncrease, which marshals the write to the UI
        /// thread.
        /// </summary>
        public int ScannedSession
        {
            get { return _scannedSession; }
            set
            {
                _scannedSession = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Single-slot lock that serializes the debounce check and time stamp in
        /// OnNetworkAddressChanged.
        /// </summary>
        private readonly SemaphoreSlim _networkChangeLockTask = new(1);

        /// <summary>
        /// Time the last network change was handled. It starts at construction time, so address
        /// changes in the first 5 seconds after the control is built are ignored.
        /// </summary>
        private DateTime _networkChangeLastTime = FastDateTime.Now;

        public HomeControl()
        {
            // Binds the XAML to this control's own properties: ThreatSeries, DataMapper and
            // ScannedSession.
            DataContext = this;
            _bradazaApiConsumer = App.AppHost!.Services.GetService<IBradazaApiConsumer>();
            _sysLogMonitor = App.AppHost!.Services.GetService<SystemLogMonitor>();
            _oauthentHandler = App.AppHost!.Services.GetService<IOAuthentHandler>();
            _bradazaProxy = App.AppHost!.Services.GetService<BradazaProxy>();
            _threatDetectCache = new InspectSummaryDto();
            _appJobs = new List<System.Timers.Timer>();
            // On a license update: show the throttled toast, then check the token again with both
            // flags true. If the license is expired or denied, fetch the license again and re-run
            // activation with a token refresh.
            _oauthentHandler.UpdateLicenseEvent += (sender, evtArg) =>
            {
                if (CheckAccessTokenPaymentRequiredExpiredTime.AddMinutes(30) < DateTime.Now)
                {
                    CheckAccessTokenPaymentRequiredExpiredTime = DateTime.Now;
                    ToastHelper.ShowToastMessage("Bradaza license has expired.");
                }
                // Dispatcher.Invoke with an async lambda returns at the lambda's first await. The
                // rest continues later on the UI thread, so the event handler does not wait for
                // the token check.
                Dispatcher.Invoke(async () =>
                {
                    var tokenState = await _oauthentHandler.CheckOAuthToken(UserSessionInfo.Mode, true, true);
                    if (tokenState == TokenStatusEnum.LicenseExpired || tokenState == TokenStatusEnum.LicenseDenind)
                    {
                        // ContinueWith runs whether or not the license fetch failed.
                        // ActiveServiceByLicenseAsync is async void, so nothing waits for it or
                        // sees its exceptions; it logs them itself.
                        await GetLicensStatusAsync().ContinueWith(t =>
                        {
                            ActiveServiceByLicenseAsync(true);
                        });
                    }
                });
            };
            // Seeds the series from whatever buckets a new InspectSummaryDto starts with. Real
            // counts come later from InitThreatChartData.
            var trendPoints = _threatDetectCache.EventTrendChart
                .Select((value, index) => new ObservablePoint { X = index, Y = value.Value });
            ThreatSeries = new ChartValues<ObservablePoint>(trendPoints);
            DataMapper = new CartesianMapper<ObservablePoint>().X(point => point.X).Y(point => point.Y);
            // ThreatSeries raises no change notification, so it must be assigned before the XAML
            // is loaded. StartProxyServer touches named XAML elements, so it must run after this
            // call.
            InitializeComponent();

            // Async void: the constructor returns before the license and chart data are loaded.
            StartProxyServer();
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            // When the main window opens, check the token without the refresh flag. Only on
            // expired or denied does it fetch the license again. The refresh flag passed on is
            // true only if the license was inactive before that fetch.
            App.AppHost.Services
                    .GetRequiredService<MainWindows>().OnWindowOpen += async (object sender, EventArgs e) =>
                    {
                        Dispatcher.Invoke(async () =>
                        {
                            var tokenState = await _oauthentHandler.CheckOAuthToken(UserSessionInfo.Mode, true, false);
                            if (tokenState == TokenStatusEnum.LicenseExpired || tokenState == TokenStatusEnum.LicenseDenind)
                            {
                                var oldLicenseActive = LicenseConst.IsLicenseActive(UserSessionInfo.LicenseStatus);
                                await GetLicensStatusAsync().ContinueWith(t =>
                                {
                                    ActiveServiceByLicenseAsync(!oldLicenseActive);
                                });
                            }
                        });
                    };
            // Starts the timer that rebuilds the chart when the current time bucket is missing.
            JobGenerateThreatChart();
        }

        private async void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            logger.Info("[Trace] IP address of a network interface changes or network switch on/off");
            // Fast path without the lock: a change within 5 seconds of the last handled one is
            // dropped.
            if ((FastDateTime.Now - _networkChangeLastTime) < TimeSpan.FromSeconds(5))
            {
                return;
            }

            // The lock covers only checking and stamping the time and starting the task. The task
            // itself is awaited after the lock is released.
            await _networkChangeLockTask.WaitAsync();
            Task networkTask;
            try
            {
                // Checked again under the lock because another event may have stamped the time
                // while this one waited. Example: events at t=0 and t=0.1 both pass the first
                // check. The first stamps the time, and the second then sees 0.1 s < 5 s and
                // returns.
                if ((FastDateTime.Now - _networkChangeLastTime) < TimeSpan.FromSeconds(5))
                {
                    return;
                }
                _networkChangeLastTime = FastDateTime.Now;
                networkTask = Task.Run(async () =>
                {
                    // Connected: refresh the WNS channel, token and license state. Disconnected:
                    // stop the proxy and the jobs in _appJobs.
                    if (Utilities.IsNetworkAvailable())
                    {
                        await NetWorkChangeAvailableHandler();
                    }
                    else
                    {
                        logger.Info("[Trace] 180 [Network disconnected] => stop services");
                        _bradazaProxy.Stop();
                        StopTimerJob();
                    }
                    // In both cases, sends the UDP request three times, 5 seconds apart. The task
                    // therefore lasts at least 15 seconds, and a change more than 5 seconds later
                    // can start a second task while this one runs.
                    var udpRequest = new UdpRequestHandler(UserSessionInfo.UserUId, UserSessionInfo.Node_UUID);
                    await Task.Delay(5 * 1000);
                    udpRequest.UdpSend();
                    await Task.Delay(5 * 1000);
                    udpRequest.UdpSend();
                    await Task.Delay(5 * 1000);
                    udpRequest.UdpSend();
                });
            }
            finally
            {
                _networkChangeLockTask.Release();
            }
            // Awaited after the lock is released, so the long UDP sequence never blocks later
            // debounce checks.
            await networkTask;
        }

        private async Task NetWorkChangeAvailableHandler()
        {
            logger.Info("[Trace] 172 [Network connected]");
            // Gets a new WNS channel URI before the token check if there is none or it has
            // expired.
            if (string.IsNullOrEmpty(UserSessionInfo.ChannelUri) || WnsChannel.IsChannelUriExpired(UserSessionInfo.ChannelUriCreated))
            {
                logger.Info("[Trace][WNS] 177 [Network connected] Refresh WNS channel url due token expired or previos failed");
                await WnsChannel.GetWnsChannelUriAsync();
            }

            var tokenState = await _oauthentHandler.CheckOAuthToken(UserSessionInfo.Mode, true, false);
            if (tokenState == TokenStatusEnum.LicenseExpired || tokenState == TokenStatusEnum.LicenseDenind)
            {
                // Snapshot taken before GetLicensStatusAsync overwrites
                // UserSessionInfo.LicenseStatus. Afterwards the token is refreshed only if the
                // license was inactive before.
                var oldLicenseActive = LicenseConst.IsLicenseActive(UserSessionInfo.LicenseStatus);
                await GetLicensStatusAsync().ContinueWith(t =>
                {
                    logger.Info($"[Trace] 190 [Network connected] => oldLicenseActive: {oldLicenseActive}");
                    ActiveServiceByLicenseAsync(!oldLicenseActive);
                });
            }
        }

        private async void StartProxyServer()
        {
            try
            {
                // The portal button is shown and wired only in MZC_MODE (admin). In other modes it
                // stays collapsed from the XAML.
                if (UserSessionInfo.Mode == AppConsts.MZC_MODE)
                {
                    btnBradazaPortal.Visibility = Visibility.Visible;
                    btnBradazaPortal.Click += OnPortalCLick;
                }

                // The database read for the chart runs on the thread pool in parallel with the
                // first license fetch. Both are awaited before activation, which needs _isActive.
                var taskSessionScanDb = Task.Run(async () =>
                {
                    await this.InitThreatChartData();
                });
                // First-time mode reuses a cached license status when one exists and retries while
                // it is empty.
                await GetLicensStatusAsync(true);
                await taskSessionScanDb;
                ActiveServiceByLicenseAsync();
                // Shows the proxy's current session count at once instead of waiting for the next
                // session event.
                OnSessionIncrease(this, _bradazaProxy.GetScanSessionCount());
            }
            catch (Exception e)
            {
                logger.Error(e, "Init local proxy server and zstp protocol error: ");
            }
        }

        private async Task InitThreatChartData()
        {
            // Reads stored threat rows, one count per date and hour, and the total inspected count
            // from the local database.
            var threatFromLocal = SqlProvider.GetThreatLocal(out var totalInspectCount);
            _threatDetectCache.TotalHits = totalInspectCount;
            var currentTheatTime = Utilities.GetThreatTime();
            // Gives the proxy the stored count for the current threat-time bucket, matched by date
            // and hour, or 0 when there is no row for it.
            var currentTheat = threatFromLocal.FirstOrDefault(x => x.DateTime.Date == currentTheatTime.Date && x.DateTime.Hour == currentTheatTime.Hour)?.Value ?? 0;
            _bradazaProxy.SetThreatLocalInit(currentTheat);
            // Copies stored counts into the matching cache buckets. Buckets with no stored row
            // keep their current value.
            foreach (var item in _threatDetectCache.EventTrendChart)
            {
                var theat = threatFromLocal.FirstOrDefault(x => x.DateTime.Date == item.DateTime.Date && x.DateTime.Hour == item.DateTime.Hour);
                if (theat != null)
                {
                    item.Value = theat.Value;
                }
            }
            // isInit true makes OnThreatDetected rebuild every chart point, not just the last.
            await OnThreatDetected(true);
        }

        private async void ActiveServiceByLicenseAsync(bool shouldRefreshToken = false)
        {
            try
            {
                // With no network this does nothing: it neither starts nor stops the service.
                if (!Utilities.IsNetworkAvailable())
                {
                    logger.Info("[Trace] 294");
                    return;
                }
                // Inactive license: stop the proxy, the jobs and the token-check timer, and detach
                // the handlers so no session or block events reach this control.
                if (!_isActive)
                {
                    logger.Info($"[Trace] 293 _isActive: {_isActive}");
                    StopService(_bradazaProxy);
                    _bradazaProxy.OnSessionIncrease -= OnSessionIncrease;
                    _bradazaProxy.OnBlockPageEvent -= OnBlockPageDetected;
                    return;
                }
                if (shouldRefreshToken)
                {
                    logger.Info("[Trace][CheckOAuthToken] 324");
                    await _oauthentHandler.CheckOAuthToken(UserSessionInfo.Mode, true, true);
                }
                // The proxy is already running under this control, so return. This stops a second
                // call from adding another syslog timer and replacing the token-check timer.
                if (_bradazaProxy.IsRunning && !_bradazaProxy.IsRunInStartUp)
                {
                    logger.Info($"[Trace] 312 _bradazaProxy.IsRunning: {_bradazaProxy.IsRunning}; _bradazaProxy.IsRunInStartUp: {_bradazaProxy.IsRunInStartUp}");
                    return;
                }
                if (!_bradazaProxy.IsRunning || _bradazaProxy.IsRunInStartUp)
                {
                    // Clearing the startup flag makes later calls take the early return above
                    // while the proxy keeps running.
                    if (_bradazaProxy.IsRunInStartUp)
                    {
                        _bradazaProxy.IsRunInStartUp = false;
                    }
                    // Removing each handler before adding it keeps exactly one subscription even
                    // if a handler is already attached. Without this, each session or block event
                    // would be counted twice.
                    _bradazaProxy.OnSessionIncrease -= OnSessionIncrease;
                    _bradazaProxy.OnBlockPageEvent -= OnBlockPageDetected;
                    _bradazaProxy.OnSessionIncrease += OnSessionIncrease;
                    _bradazaProxy.OnBlockPageEvent += OnBlockPageDetected;
                }
                // Capture starts first, then the syslog timer and a new token-check timer are
                // created.
                _bradazaProxy.StartCapturePacket();
                JobScanSystemLogAsync();
            }
            catch (Exception e)
            {
                logger.Error(e, "Start/stop job by license statnus occur an error");
            }
        }

        private void StopService(BradazaProxy proxyServer)
        {
            logger.Info($"[Trace] 365 Stop Bradaza Service");
            proxyServer.Stop();
            StopTimerJob();
            // The token-check timer would restart capture; the next activation makes a new one.
            _authTokenCheck?.Dispose();
        }

        private void StopTimerJob()
        {
            // Nothing to do when no timers are registered.
            if (_appJobs is null || !_appJobs.Any())
            {
                return;
            }
            foreach (var appJob in _appJobs)
            {
                appJob?.Dispose();
            }
            // A fresh list, so the disposed timers are not disposed again by a later stop.
            _appJobs = new List<System.Timers.Timer>();
        }

        private void OnSessionIncrease(object? sender, int sessionCount)
        {
            // The proxy may raise this off the UI thread. Invoke makes the bound property change
            // on the dispatcher thread.
            this.Dispatcher.Invoke(() =>
            {
                ScannedSession = sessionCount;
            });
        }

        private async void OnBlockPageDetected(object? s, Tuple<string, bool> blockData)
        {
            try
            {
                // Each blocked page counts as one hit, whatever the tuple contains.
                _threatDetectCache.TotalHits += 1;
                if (_threatDetectCache.EventTrendChart != null)
                {
                    var currentTheatTime = Utilities.GetThreatTime();
                    // Looks for the bucket whose date and hour match the current threat time.
                    var threat = _threatDetectCache.EventTrendChart.FirstOrDefault(x => x.DateTime.Date == currentTheatTime.Date && x.DateTime.Hour == currentTheatTime.Hour);
                    if (threat != null)
                    {
                        threat.Value += 1;
                    }
                    else
                    {
                        // No bucket for the current time: shift every bucket one place left, drop
                        // the oldest, and put a new bucket with count 1 at the end. The list
                        // length does not change. Example: [A, B, C] becomes [B, C, new(1)].
                        for (var i = 0; i < _threatDetectCache.EventTrendChart.Count - 1; i++)
                        {
                            _threatDetectCache.EventTrendChart[i] = _threatDetectCache.EventTrendChart[i + 1];
                        }
                        _threatDetectCache.EventTrendChart[_threatDetectCache.EventTrendChart.Count - 1] = new EventTrend { Value = 1, DateTime = currentTheatTime };
                    }
                }
                // The non-init path updates only the last chart point. That matches the current
                // bucket when it was just appended or was already last.
                await OnThreatDetected();
            }
            catch (Exception e)
            {
                logger.Error(e, "OnBlockPageDetected event have an error");
            }
        }

        private async Task ReInitThreatChart()
        {
            // Drops the in-memory counts and the total, then reloads them from the database with
            // the current bucket range.
            _threatDetectCache = new InspectSummaryDto();
            await this.InitThreatChartData();
        }

        private void JobScanSystemLogAsync()
        {
            try
            {
                var timerScanEvt = new System.Timers.Timer();
                // Scans the system error log every 20 minutes.
                timerScanEvt.Interval = 20 * 60 * 1000;
                timerScanEvt.Elapsed += async (object source, ElapsedEventArgs e) =>
                {
                    await _sysLogMonitor.ScanSystemErrorLog();
                };
                timerScanEvt.Start();
                _appJobs.Add(timerScanEvt);
                // Only one token-check timer runs: the previous one, possibly from another
                // HomeControl, is disposed before the new one is stored.
                _authTokenCheck?.Dispose();
                var authTokenCheck = _authTokenCheck = new System.Timers.Timer();
                // Every 15 seconds: check the token, refresh the WNS channel if needed, and
                // restart capture if the proxy stopped.
                authTokenCheck.Interval = 15 * 1000;
                authTokenCheck.Elapsed += async (object source, ElapsedEventArgs e) =>
                {
                    TokenHelper.CheckTokenStatus(_oauthentHandler.AccessToken, true);
                    if (Utilities.IsNetworkAvailable())
                    {
                        if (string.IsNullOrEmpty(UserSessionInfo.ChannelUri) || WnsChannel.IsChannelUriExpired(UserSessionInfo.ChannelUriCreated))
                        {
                            logger.Info("[Trace][WNS] 488 Refresh WNS Channel URI due expired or failed get channel URI before");
                            await WnsChannel.GetWnsChannelUriAsync();
                        }
                        var tokenState = await _oauthentHandler.CheckOAuthToken(UserSessionInfo.Mode, true, false);
                        // A DNS error stops the proxy. The next check also stops this timer,
                        // because ErrorDNS is in the maintenance list.
                        if (tokenState == TokenStatusEnum.ErrorDNS)
                        {
                            logger.Info("[Trace] 496 Stop Bradaza service due Error DNS");
                            _bradazaProxy.Stop();
                        }
                        var maintainStates = new List<TokenStatusEnum>()
                        {
                            TokenStatusEnum.ServerMaintaining,
                            TokenStatusEnum.SystemMaintaining,
                            TokenStatusEnum.ErrorDNS,
                        };
                        // In maintenance or DNS states the timer stops itself and stays stopped
                        // until JobScanSystemLogAsync makes a new one. Otherwise, a proxy stopped
                        // by a network drop or DNS error is started again on the next tick.
                        if (maintainStates.Contains(tokenState))
                        {
                            authTokenCheck.Stop();
                        }
                        else
                        {
                            if (!_bradazaProxy.IsRunning)
                            {
                                _bradazaProxy.StartCapturePacket();
                            }
                        }
                    }
                    else
                    {
                        // No network: stop the proxy but keep ticking, so capture resumes on the
                        // first tick with a network.
                        _bradazaProxy.Stop();
                    }
                };
                authTokenCheck.Start();
            }
            catch (Exception e)
            {
                logger.Error(e, "Job scan system log occur an error: ");
            }
        }

        private async void JobGenerateThreatChart()
        {
            // Polls every 5 seconds. The timer is kept in no list and is not stopped by
            // StopTimerJob, so it keeps running while the service is stopped.
            var timer = new System.Timers.Timer
            {
                Interval = 5 * 1000
            };
            timer.Elapsed += async (object source, ElapsedEventArgs e) =>
            {
                var currentTime = Utilities.GetThreatTime();
                // When no bucket matches the current threat time's date and hour, the window has
                // moved past its last bucket, so the cache is rebuilt.
                var hasCurrentBucket = _threatDetectCache.EventTrendChart.Any(x => x.DateTime.Date == currentTime.Date && x.DateTime.Hour == currentTime.Hour);
                if (!hasCurrentBucket)
                {
                    logger.Info("[Threat chart] 553: create new chart point(every 0, 8, 16h) to caculate threat count:");
                    await ReInitThreatChart();
                    logger.Info("[Threat chart] data: " + string.Join(",", _threatDetectCache.EventTrendChart));
                }
            };
            timer.Start();
            // There is no real await here: the timer is created and started synchronously.
            await Task.CompletedTask;
        }
        private void OnPortalCLick(object sender, RoutedEventArgs e)
        {
            var appConfig = App.AppHost!.Services!.GetRequiredService<AppConfigDto>();
            try
            {
                // A failure to open the browser is swallowed, so a click never raises an error
                // dialog.
                GlobalUtilities.OpenUrlBrowser(appConfig.PortalLinkUrl);
            }
            catch(Exception _) {
                // do nothing
            }
        }

        #region UI update
        private async Task GetLicensStatusAsync(bool isFirstTime = false)
        {
            try
            {
                // Starts from the cached status, so a first call with a cached status makes no
                // network request.
                LicenseDto license = new LicenseDto { Status = UserSessionInfo.LicenseStatus };
                // Later calls always fetch. The first call fetches only when no status is cached.
                // A null result keeps the cached status in UserSessionInfo.
                if (!isFirstTime || string.IsNullOrEmpty(UserSessionInfo.LicenseStatus))
                {
                    license = await _bradazaApiConsumer.GetLicense();
                    if (license != null)
                    {
                        UserSessionInfo.LicenseStatus = license.Status;
                    }
                }

                if (isFirstTime && string.IsNullOrEmpty(UserSessionInfo.LicenseStatus))
                {
                    // First call with the status still empty: up to two more fetches, each
                    // followed by a 2-second wait if the status is still empty. That is at most
                    // three fetches in all. Here a null license also sets the cached status to
                    // null.
                    for (int times = 2; times > 0; times--)
                    {
                        license = await _bradazaApiConsumer.GetLicense();
                        UserSessionInfo.LicenseStatus = license?.Status;
                        if (!string.IsNullOrEmpty(UserSessionInfo.LicenseStatus))
                        {
                            break;
                        }
                        else
                        {
                            await System.Threading.Tasks.Task.Delay(2000);
                        }
                    }
                }
                if (license is null)
                {
                    // A missing license becomes the status "None" so it can be normalized and
                    // matched against the status lists.
                    license = new LicenseDto { Status = "None" };
                }
                var statusNomarlize = license.Status.NormalizeText();
                // Expired colour by default. Only the final branch switches back to green.
                _chartStrokeColor = CHART_COLOR_EXPIRED;
                var statusGrey = LicenseConst.GetLicenseStatusGrey;
                var statusOrange = LicenseConst.GetLicenseStatusOrange;
                // Grey statuses are the ones that stop the service. Orange and all other statuses
                // leave it active.
                _isActive = !statusGrey.Contains(statusNomarlize);
                // UI work is marshalled because this method also runs from thread-pool
                // continuations and the network task.
                this.Dispatcher.Invoke(() =>
                {
                    // Grey statuses get a mode-specific hint. MZC (admin) points to the portal, with
                    // "renew" for expired or deactivated plans and "activate" otherwise.
                    if (statusGrey.Contains(statusNomarlize) && UserSessionInfo.Mode == AppConsts.MZC_MODE)
                    {
                        COLOR_STATUS = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom("#AEAEB2");
                        statusImageRight.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/img/bg_3.png", UriKind.Relative));
                        lblPlanStatus.Foreground = COLOR_STATUS;
                        gridPlanMessage.Visibility = Visibility.Visible;
                        gridPlanMessage.Height = 16;
                        lblPlanMessage.Content = statusNomarlize.Contains("expire") || statusNomarlize.Contains("deactivate") ?
                                                $"Please renew your plan on Bradaza portal." :
                                                $"Please activate your plan on Bradaza portal.";
                        _chartStrokeColor = CHART_COLOR_EXPIRED;
                    }
                    else if (statusGrey.Contains(statusNomarlize) && UserSessionInfo.Mode == AppConsts.COGNITO_MODE)
                    {
                        COLOR_STATUS = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom("#AEAEB2");
                        statusImageRight.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/img/bg_3.png", UriKind.Relative));
                        lblPlanStatus.Foreground = COLOR_STATUS;
                        lblPlanMessage.Content = "Please contact the admin to renew the plan.";
                        gridPlanMessage.Visibility = Visibility.Visible;
                        gridPlanMessage.Height = 16;
                        _chartStrokeColor = CHART_COLOR_EXPIRED;
                    }
                    else if (statusOrange.Contains(statusNomarlize))
                    {
                        var converter = new System.Windows.Media.BrushConverter();
                        lblPlanStatus.Foreground = (System.Windows.Media.SolidColorBrush)converter.ConvertFrom("#E88000");
                        statusImageRight.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/img/bg_2.png", UriKind.Relative));
                        if (statusNomarlize.Equals("graceperiod"))
                        {
                            license.Status = "Grace Period";
                        }
                        _chartStrokeColor = CHART_COLOR_EXPIRED;
                    }
                    else
                    {
                        gridPlanMessage.Visibility = Visibility.Collapsed;
                        COLOR_STATUS = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(COLOR_DEFAULT);
                        lblPlanStatus.Foreground = COLOR_STATUS;
                        statusImageRight.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/img/bg_1.png", UriKind.Relative));
                        _chartStrokeColor = COLOR_DEFAULT;
                    }
                    // Display text only. If the status mentions both deactivate and expire,
                    // "Expired" is shown because it is applied last.
                    if (statusNomarlize.Contains("deactivate"))
                    {
                        license.Status = "Deactivated";
                    }
                    if (statusNomarlize.Contains("expire"))
                    {
                        license.Status = "Expired";
                    }
                    lblPlanStatus.Content = license.Status;
                    // Already on the UI thread here, so this inner Invoke runs at once.
                    UpdateChartColorByStatus();
                });
            }
            catch (Exception e)
            {
                logger.Error(e, "Get data to display in main screen occur error: ");
            }
        }

        private async Task OnThreatDetected(bool isInit = false)
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    // N0 adds group separators and no decimals. For example, 12345 shows as
                    // "12,345" in an en-US culture.
                    lblThreatDetected.Content = _threatDetectCache.TotalHits.ToString("N0");
                    // The first and last bucket dates label the chart's date range. Any exception,
                    // such as an empty bucket list, is caught and logged below.
                    lblEventStartDate.Content = _threatDetectCache.EventTrendChart[0].DateTime.ToString("MM-dd");
                    lblEventEndDate.Content = _threatDetectCache.EventTrendChart[_threatDetectCache.EventTrendChart.Count - 1].DateTime.ToString("MM-dd");
                    elmTheatChart.Stroke = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(_chartStrokeColor);
                    if (_threatDetectCache.EventTrendChart != null && _threatDetectCache.EventTrendChart.Count > 0)
                    {
                        if (isInit)
                        {
                            var trendPoints = _threatDetectCache.EventTrendChart
                                .Select((value, index) => new ObservablePoint { X = index, Y = value.Value });
                            ThreatSeries.Clear();
                            foreach (var chartPoint in trendPoints)
                            {
                                ThreatSeries.Add(chartPoint);
                            }
                        }
                        else
                        {
                            // Otherwise only the last point's Y is set. ObservablePoint reports
                            // the change, so the chart redraws that point.
                            this.ThreatSeries.Last().Y = (_threatDetectCache.EventTrendChart.Last()?.Value ?? 0);
                        }
                    }
                });
            }
            catch (Exception e)
            {
                logger.Error(e, "Get data GetInspectSummary to display in main screen occur error: ");
            }
            // No real await: the UI work above runs synchronously through Invoke.
            await Task.CompletedTask;
        }

        private void UpdateChartColorByStatus()
        {
            this.Dispatcher.Invoke(() =>
            {
                elmTheatChart.Stroke = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(_chartStrokeColor);
            });
        }
        #endregion

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
