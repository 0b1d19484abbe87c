/*
 * Boots the tray application. The constructor builds a generic host whose container holds the
 * settings read from ConfigHelper keys, the API and auth consumers, the shared auth handler, the
 * push log, the system log monitor and the proxy. OnStartup starts that host and then takes one of
 * three paths: it handles a one-shot command-line action and exits, hands off to an instance that
 * is already running, or goes on to the main window, the request-blocking host and the upgrade
 * check. On exit, and again from the finalizer, CleanApp stops the host, clears the bypass list
 * and stops the proxy.
 */
using BRADAZA.ViewModels;
using BRADAZA.Consts;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

using BRADAZA.Notification;
using BRADAZA.Core.Dtos;
using BRADAZA.Core.HttpClientHelper.Main;
using BRADAZA.Core.HttpClientHelper.AuthHandler;
using BRADAZA.Monitor.SysLogHelper;
using BRADAZA.Monitor.Proxy;
using NLog;

using BRADAZA.Core.Helpers;
using BRADAZA.Monitor.Common;
using BRADAZA.Monitor.Database;

namespace BRADAZA
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set once by the constructor and read elsewhere: MainWindows resolves its auth handler
        /// from it. The host must therefore exist before any window is created.
        /// </summary>
        public static IHost AppHost { get; private set; } = null!;
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Win32 call used only to show the main window of an instance that is already running.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);

        public App()
        {
            // Read before the host is built, then captured by the config object and by both
            // consumer factories below.
            var ApiHostName = ConfigHelper.GetByKey("API_HOST");
            AppHost = Host.CreateDefaultBuilder()
                          .ConfigureServices((hostContext, services) =>
                          {
                              // Built once. The same object is registered as a singleton and
                              // captured by the factories below, so every consumer sees identical
                              // settings.
                              var appConfig = new AppConfigDto
                              {
                                  ApiHostName = ApiHostName,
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

                              services.AddSingleton(provider => appConfig);
                              // Transient, so each resolve makes a new consumer. The singletons
                              // below each keep the consumer they received when they were first
                              // created, for the life of the app.
                              services.AddTransient<IBradazaApiConsumer, BradazaRestApiConsumer>(provider =>
                              {
                                  IOAuthentHandler oauthHandler = provider.GetService<IOAuthentHandler>();
                                  return new BradazaRestApiConsumer(ApiHostName, oauthHandler, appConfig.ApiVersion);
                              });
                              services.AddSingleton<MainWindows>();
                              // Singleton, so the API consumer, the proxy and MainWindows all
                              // share one handler instance.
                              services.AddSingleton<IOAuthentHandler, OAuthentHandler>();

                              services.AddSingleton(provider => new SessionPushLog(provider.GetService<IBradazaApiConsumer>()));
                              services.AddTransient<IOAuthentConsumer, OAuthentConsumer>(provider => new OAuthentConsumer(ApiHostName, appConfig.AuthentApiVersion));
                              services.AddSingleton(provider => new SystemLogMonitor(provider.GetService<IBradazaApiConsumer>()));
                              // The proxy is created on its first resolve, which happens on the
                              // background task in OnStartup that passes it the store app list.
                              services.AddSingleton(provider =>
                              {
                                  IBradazaApiConsumer apiConsumer = provider.GetService<IBradazaApiConsumer>();
                                  SessionPushLog pushLog = provider.GetService<SessionPushLog>();
                                  IOAuthentHandler oauthHandler = provider.GetService<IOAuthentHandler>();
                                  return new BradazaProxy(apiConsumer, oauthHandler, pushLog, appConfig);
                              });
                          })
                          .Build();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Started synchronously, before the arguments are read, so every service resolved
            // below runs under a started host.
            AppHost?.StartAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            var args = Environment.GetCommandLineArgs();
            // Only the first argument after the executable path is checked. For example,
            // "Bradaza.exe --uninstall" takes the first branch and exits without showing a window.
            if (args != null && args.Length > 1)
            {
                if (args[1] == "--uninstall")
                {
                    UninstallApp();
                    Current.Shutdown();
                    return;
                }

                if (args[1] == "--registeridentity")
                {
                    // A failed registration throws instead of shutting down, so the failure is not
                    // silent.
                    if (!StartUp.RegisterWithIdentity())
                    {
                        throw new Exception($"The installation could not be completed.Error detail: Unable to Identify, Registration and Activation of Bradaza application");
                    }
                    Current.Shutdown();
                    return;
                }
            }
            // Any other process with the same name counts as a running copy. This process shows
            // that copy's window and exits.
            var process = Process.GetCurrentProcess();
            var existsProcess = Process.GetProcessesByName(process.ProcessName)?.FirstOrDefault(x => x.Id != process.Id);
            if (existsProcess != null)
            {
                ShowWindow(existsProcess.MainWindowHandle, 5);
                Current.Shutdown();
                return;
            }

            // Runs off the UI thread and is not awaited. The proxy receives the list whenever
            // collection finishes.
            Task.Run(() =>
            {
                var storeApps = StartUp.CollectWindowStoreApp();
                var proxy = AppHost.Services.GetRequiredService<BradazaProxy>();
                proxy.SetWinStoreApps(storeApps);
            });

            // Blocks until the notification channel URI is obtained, before the window is created.
            GlobalUtilities.RunSync(async () => await WnsChannel.GetWnsChannelUriAsync());

            var mainWin = AppHost.Services.GetRequiredService<MainWindows>();

            mainWin.Topmost = true;
            // True only when started with "--no-startup-window". The view model receives the same
            // flag.
            var isFromStartUp = PreAppStarted(mainWin);
            mainWin.DataContext = new MainWindowsViewModel(isFromStartUp);
            mainWin.ShowInTaskbar = false;

            // With that flag and a stored login, the window is shown and then hidden at once. Show
            // creates the native handle, so SourceInitialized fires and the move-blocking hook is
            // installed while only the tray icon stays visible.
            if (isFromStartUp)
            {
                System.Threading.Thread.Sleep(1000);
                if (ConfigHelper.GetStoreLoginInfo() == null) //pre-login ==> not exist current user
                {
                    mainWin?.Show();
                }
                else
                {
                    mainWin?.Show();
                    mainWin.Hide();
                }
            }
            else
            {
                mainWin?.Show();
            }
            // Runs whichever branch was taken above. The upgrade check returns at once because its
            // work runs on a background task.
            BlockRequestHost.Start();

            CheckApplicationUpgrade();
        }

        /// <summary>
        /// Errors while removing the package are only logged; the finally block shuts the app down
        /// either way.
        /// </summary>
        private void UninstallApp()
        {
            try
            {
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
            // The upgrader is expected in the same folder as the executing assembly.
            string BradazaUpgradePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "BradazaUpgrade.exe");

            // Runs in the background so startup is not held up. Any failure, such as a missing
            // upgrader, is only logged.
            Task.Run(async () =>
            {
                try
                {
                    // The launch is not waited on, so the version file check below runs right
                    // after it starts.
                    Process.Start(
                        new System.Diagnostics.ProcessStartInfo(BradazaUpgradePath)
                        {
                            Arguments = "--directly",
                            WindowStyle = ProcessWindowStyle.Normal,
                            CreateNoWindow = false,
                            UseShellExecute = false,
                            // Not redirected: nothing reads the stream, and a full pipe would
                            // block the upgrader.
                            RedirectStandardError = false
                        }
                    )?.Dispose();

                    // This marker file drives a single new-version toast. The toast appears after
                    // a 1.5 second delay, and the file is then deleted so the toast does not
                    // repeat on the next start.
                    string pathFile = Path.Combine(GlobalUtilities.GetAppDataPath(), "version.txt");
                    if (File.Exists(pathFile))
                    {
                        await Task.Delay(1500);
                        ToastHelper.ShowNotiNewVersion();
                        File.Delete(pathFile);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"[BradazaUpgrade] occur an error");
                }
            });
        }

        private bool PreAppStarted(Window startupForm)
        {
            // No arguments, or any first argument other than "--no-startup-window", gives false.
            var args = Environment.GetCommandLineArgs();
            var isNoStartWindow = false;
            if (args != null && args.Length > 1)
            {
                isNoStartWindow = args[1] == "--no-startup-window";
            }
            return isNoStartWindow;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            CleanApp();
            base.OnExit(e);
        }

        /// <summary>
        /// Runs the same cleanup as OnExit. CleanApp catches and logs every exception, so nothing
        /// is rethrown from the finalizer.
        /// </summary>
        ~App()
        {
            logger.Info($"[Trace] ~App 246");

            CleanApp();
        }

        private void CleanApp()
        {
            try
            {
                // Order: stop the host, delete the bypass list, then stop the proxy. A failure at
                // any step skips the remaining steps and is logged.
                AppHost?.StopAsync().ConfigureAwait(false).GetAwaiter().GetResult();

                SqlProvider.DeleteByPassList();
                var proxy = AppHost.Services.GetService<BradazaProxy>();
                proxy.Stop();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[Bradaza app] Clear service on exist app failed");
            }
        }
    }
}
