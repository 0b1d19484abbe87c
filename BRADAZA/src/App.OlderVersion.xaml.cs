/*
 * Sets up and runs the tray application: the constructor builds a generic host whose service
 * registrations all share one configuration object read from config keys, and OnStartup starts
 * that host before anything else. OnStartup then handles the one-shot command-line modes, leaves
 * if another copy of the process is already running, and waits for a WNS channel. After that it
 * shows or hides the main window, starts request blocking and launches the upgrader in the
 * background. OnExit, and also the finalizer, go through CleanApp, which stops the host, clears
 * the bypass list and stops the proxy.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Diagnostics;
using NLog;
using System.Reflection;
using System;
using System.IO;
using BRADAZA.Core.Dtos;
using BRADAZA.Core.Helpers;
using System.Security.Policy;
using BRADAZA.Core.HttpClientHelper.Main;
using BRADAZA.Core.HttpClientHelper.AuthHandler;
using BRADAZA.Monitor.Proxy;
using BRADAZA.Monitor.SysLogHelper;
using BRADAZA.Monitor.Database.INCLS;
using BRADAZA.ViewModels;
using Hardcodet.Wpf.TaskbarNotification;
using BRADAZA.Consts;
using BRADAZA.Notification;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Linq;
using BRADAZA.Monitor.Database;
using BRADAZA.Monitor.Database.DDLS.Models;
using BRADAZA.Monitor.UserProtect;


namespace BRADAZA
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Win32 ShowWindow command value that shows a window in its current size and position.
        /// </summary>
        private const int SW_SHOW = 5;
        /// <summary>
        /// Set once in the constructor; CleanApp and other code resolve services through
        /// App.AppHost.Services.
        /// </summary>
        public static IHost AppHost { get; private set; }
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);
        /// <summary>
        /// Only builds the host; its services are started later, in OnStartup.
        /// </summary>
        public App()
        {
            // Read outside the callback so the consumer factories below can capture it together
            // with appConfig.
            var apiHostName = ConfigHelper.GetByKey("API_HOST");
            AppHost = Host.CreateDefaultBuilder().ConfigureServices((hostContext, services) =>
            {
                // A single instance captured by every factory, so the registered singleton and the
                // values passed to the consumers and the proxy are the same object.
                var appConfig = new AppConfigDto
                {
                    ApiHostName = apiHostName,
                    MzcHostName = ConfigHelper.GetByKey("MZC_HOST_NAME"),
                    MzcClientId = ConfigHelper.GetByKey("MZC_CLIENT_ID"),
                    MzcRedirectPath = ConfigHelper.GetByKey("MZC_REDIRECT_PATH"),
                    CognitoHostName = ConfigHelper.GetByKey("COGNITO_HOST_NAME"),
                    CognitoClientId = ConfigHelper.GetByKey("COGNITO_CLIENT_ID"),
                    CognitoRedirectPath = ConfigHelper.GetByKey("COGNITO_REDIRECT_PATH"),
                    HelpLinkUrl = ConfigHelper.GetByKey("HELP_LINK_URL"),
                    PortalLinkUrl = ConfigHelper.GetByKey("PORTAL_LINK_URL"),
                    ApiVersion = ConfigHelper.GetByKey("API_VERSION"),
                    AuthentApiVersion = ConfigHelper.GetByKey("AUTH_API_VERSION"),
                    IxtanixAccountHostName = ConfigHelper.GetByKey("IXTANIX_ACCOUNT_HOST_NAME"),
                    IxtanixAccountClientId = ConfigHelper.GetByKey("IXTANIX_ACCOUNT_CLIENT_ID"),
                    IxtanixAccountRedirectPath = ConfigHelper.GetByKey("IXTANIX_ACCOUNT_REDIRECT_PATH"),
                };
                services.AddSingleton<AppConfigDto>(provider => appConfig);
                // Transient, so each resolve makes a new consumer, but they all receive the one
                // singleton auth handler.
                services.AddTransient<IBradazaApiConsumer, BradazaRestApiConsumer>(provider =>
                {                    
                    var authHandler = provider.GetService<IOAuthentHandler>() as IOAuthentHandler;
                    return new BradazaRestApiConsumer(apiHostName, authHandler, appConfig.ApiVersion);
                });
                services.AddSingleton<MainWindows>();
                services.AddSingleton<IOAuthentHandler, OAuthentHandler>();
                // The singleton keeps the one transient consumer resolved when SessionPushLog is
                // first requested.
                services.AddSingleton<SessionPushLog>(provider => {
                    return new SessionPushLog(provider.GetService<IBradazaApiConsumer>());
                });
                services.AddTransient<IOAuthentConsumer, OAuthentConsumer>(provider =>
                {         
                    return new OAuthentConsumer(apiHostName, appConfig.AuthentApiVersion);
                });
                services.AddSingleton<SystemLogMonitor>(provider => {
                    return new SystemLogMonitor(provider.GetService<IBradazaApiConsumer>());
                });
                // The proxy gets its own transient consumer but shares the singleton
                // SessionPushLog and auth handler with the rest of the app.
                services.AddSingleton<BradazaProxy>(provider =>
                {

                    var bradazaApiConsumer = provider.GetService<IBradazaApiConsumer>() as IBradazaApiConsumer;
                    var push_log = provider.GetService<SessionPushLog>() as SessionPushLog;
                    var authHandler = provider.GetService<IOAuthentHandler>() as IOAuthentHandler;
                    return new BradazaProxy(bradazaApiConsumer, authHandler, push_log, appConfig);
                });
            }).
            Build();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Blocks the UI thread until hosted services have started, so services can be resolved
            // from here on.
            AppHost?.StartAsync().ConfigureAwait(false).GetAwaiter().GetResult();

            string[] args = Environment.GetCommandLineArgs();
            // args[0] is the executable path, so args[1] is the first real argument; the modes
            // below return before the single-instance check.
            if (args != null && args.Length > 1)
            {
                var whatDo = args[1];
                if (whatDo == "--uninstall") {
                    UninstallApp();
                    Current.Shutdown();
                    return;
                }
                if (whatDo == "--registeridentity") {
                    // If registration fails, the exception leaves OnStartup and the Shutdown call
                    // below is not reached.
                    bool registered = StartUp.RegisterWithIdentity();
                    if (!registered)
                        throw new Exception("The installation could not be completed." +
                            "Error detail: Unable to Identify, Registration and Activation of Bradaza application");
                    Current.Shutdown();
                    return;
                }
            }


            // check another process exist
            Process currentProcess = Process.GetCurrentProcess();
            // Matches by process name and excludes the current Id; if several others exist, the
            // first one found is used.
            Process myProc = Process.GetProcessesByName(currentProcess.ProcessName)?.FirstOrDefault(x => x.Id != currentProcess.Id);
            if (myProc != null)
            {
                // Brings up the running copy's main window, and this copy then exits without
                // showing anything.
                ShowWindow(myProc.MainWindowHandle, SW_SHOW);
                Current.Shutdown();
                return;
            }

            // Waits synchronously for the WNS channel URI before any window is created.
            GlobalUtilities.RunSync(() =>
            {
                return WnsChannel.GetWnsChannelUriAsync();
            });

            var startupForm = AppHost.Services.GetRequiredService<MainWindows>();
            startupForm.Topmost = true;
            // True only when the first argument is exactly "--no-startup-window".
            var preStartStatus = PreAppStarted(startupForm);
            startupForm.DataContext = new MainWindowsViewModel(preStartStatus);
            startupForm.ShowInTaskbar = false;
            if (preStartStatus)
            {
                // One-second pause on the UI thread before the stored login is read.
                System.Threading.Thread.Sleep(1000);
                var loginInfo = ConfigHelper.GetStoreLoginInfo();
                if (loginInfo == null)
                {
                    startupForm?.Show();
                }
                else {
                    // Show then Hide creates the window while leaving it invisible, so with a
                    // stored login the app starts hidden.
                    startupForm?.Show();
                    startupForm.Hide();
                }
            }
            else
            {
                // Without the flag the window is shown whether or not a login is stored.
                startupForm?.Show();
            }

            BlockRequestHost.Start();
            // check bradaza application update;
            // App update will be checked after Launching App
            CheckApplicationUpgrade();

        }

        /// <summary>
        /// Shutdown sits in finally, so it runs even when package removal throws; the error is only
        /// logged.
        /// </summary>
        private void UninstallApp()
        {
            try
            {
                // we will delete the Bradaza package with the APP remove
                StartUp.RemoveSparsePackage();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Remove auto startup error");
            }
            finally
            {
                Current.Shutdown();
            }
        }

        private void CheckApplicationUpgrade()
        {
            // Looks for the upgrader next to the executing assembly.
            string BradazaUpgradePath = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                "BradazaUpgrade.exe");
            

            // Runs on the thread pool so startup is not held up, and any failure, including a
            // missing upgrader, is logged.
            System.Threading.Tasks.Task.Run(async () => {
                try
                {
                    var psi = new ProcessStartInfo(BradazaUpgradePath)
                    {
                        // Pass "--directly" as argument to trigger direct update
                        Arguments ="--directly",
                        // Show a visible window
                        WindowStyle = ProcessWindowStyle.Normal,

                        // Allow BradazaUpgrade to create a console/UI window
                        CreateNoWindow = false,

                        UseShellExecute = false,

                        RedirectStandardError = true
                    };
                    // The upgrader is started but not awaited, so the version.txt check below runs
                    // straight after the launch.
                    Process.Start(psi);

                    var gotFile = Path.Combine(GlobalUtilities.GetAppDataPath(), "version.txt");
                    if (File.Exists(gotFile))
                    {
                        // Waits 1.5 seconds, shows the new-version toast, then deletes the file so
                        // that file produces the notice only once.
                        await Task.Delay(1500);
                        ToastHelper.ShowNotiNewVersion();
                        File.Delete(gotFile);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "[BradazaUpgrade] occur an error");
                }

            });
        }


        /// <summary>
        /// Reads the command line again independently of OnStartup; a missing or different first
        /// argument gives false.
        /// </summary>
        private bool PreAppStarted(Window startupForm) {
            string[] args = Environment.GetCommandLineArgs();
            bool notWaitMainWindows = false;
            if (args != null && args.Length > 1)
            {
                var whatDo = args[1];
                // auto startup and hidden windows
                notWaitMainWindows = (whatDo == "--no-startup-window");
            }
            return notWaitMainWindows;
        }

        /// <summary>
        /// Cleanup runs before the base exit handling.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            CleanApp();
            base.OnExit(e);
        }

        /// <summary>
        /// All steps share one try, so a failure in an earlier step skips the later ones: for
        /// example, if StopAsync throws, the proxy is never stopped.
        /// </summary>
        private void CleanApp() {
            try
            {
                
                AppHost?.StopAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                SqlProvider.DeleteBlockByPassList(false);
                // Resolves the singleton proxy, so Stop acts on the same instance the container
                // handed out earlier.
                var bradazaProxy = App.AppHost.Services.GetService<BradazaProxy>() as BradazaProxy;
                bradazaProxy.Stop();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[Bradaza app] Clear service on exist app failed");
            }

        }

        /// <summary>
        /// The finalizer calls CleanApp again, so cleanup can run a second time after OnExit; any
        /// exceptions are logged by CleanApp's catch.
        /// </summary>
        ~App() {
            logger.Info("[Trace] ~App 246");
            CleanApp();
        }
    }

}
