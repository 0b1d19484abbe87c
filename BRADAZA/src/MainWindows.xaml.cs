/*
 * Code-behind for the tray window. It pins the window to a corner of the desktop work area and
 * blocks system move commands through a window message hook. Minimize, close and Alt+F4 hide the
 * window rather than close it. The tray popup header is rebuilt from UserSessionInfo each time the
 * popup opens, and the user rows appear only when a user id is set. Sign-out clears the stored
 * login and local database caches, logs out through the shared auth handler, then resets the view
 * model, and a failed token renewal reported by the view model brings the window back.
 */
using BRADAZA.Core.Dtos;
using BRADAZA.Core.Dtos.Authent;
using BRADAZA.Core.Helpers;
using BRADAZA.Core.HttpClientHelper.AuthHandler;

using BRADAZA.Monitor.Database;

using BRADAZA.UserControls;
using BRADAZA.Consts;
using BRADAZA.ViewModels;

using Microsoft.Extensions.DependencyInjection;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

using System.Threading.Tasks;


using System.Drawing;
using NLog;

namespace BRADAZA
{
    /// <summary>
    /// Interaction logic for MainWindows.xaml
    /// </summary>
    public partial class MainWindows : Window
    {
        public MainWindows()
        {
            InitializeComponent();
            UpdatePosition();
            // Resolved from App's host, so App's constructor must have run before this window is
            // created.
            _oauthHandler = App.AppHost.Services.GetService<IOAuthentHandler>();
            TrayPopup.PreviewTrayPopupOpen += TrayPopup_PreviewTrayPopupOpen;
            this.SourceInitialized += Window_SourceInitialized;
            // Each time the window becomes visible, OnWindowOpen listeners (the home page) re-check
            // the token and licence. Queued, not run inside Show: the token-invalid handler shows
            // this window while it holds its lock, and the re-check can raise that event again.
            this.IsVisibleChanged += (sender, e) => { if (IsVisible) Dispatcher.BeginInvoke(new Action(RaiseWindowOpenEvent)); };
            // Subscribes only when the first data context is set, that is, when the old value is
            // null. Later data context changes add no handler, so only the first view model's
            // event is heard.
            this.DataContextChanged += (sender, e) =>
            {
                if (e.OldValue == null)
                {
                    (this.DataContext as MainWindowsViewModel).RenewTokenFailEvt += (s, data) =>
                    {
                        logger.Info($"[Trace] 66 RenewTokenFailEvt");
                        // Marshals to the UI thread, because window properties can only be changed
                        // there.
                        this.Dispatcher.Invoke(() =>
                        {
                            ShowInTaskbar = false;
                            Topmost = true;
                            Show();
                        });
                    };
                }
            };
        }

        private static Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IOAuthentHandler _oauthHandler = null!;
        public event EventHandler OnWindowOpen;

        public void RaiseWindowOpenEvent()
        {
            OnWindowOpen?.Invoke(this, EventArgs.Empty);
        }

        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_MOVE = 0xF010;
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_SYSCOMMAND:
                    // Windows uses the low four bits of wParam internally, so they are masked off
                    // before comparing. Any variant in those bits still matches SC_MOVE.
                    int command = wParam.ToInt32() & 0xfff0;
                    //Aero-Snap to block move windown
                    if (command == SC_MOVE)
                    {
                        // Marking the message handled stops the default move, so the window stays
                        // where UpdatePosition put it.
                        handled = true;
                    }
                    break;
            }
            return IntPtr.Zero;
        }
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // The hook needs the native handle, which exists only once SourceInitialized fires.
            // This is why App shows the window before hiding it.
            WindowInteropHelper helper = new WindowInteropHelper(this);
            HwndSource source = HwndSource.FromHwnd(helper.Handle);
            source.AddHook(new HwndSourceHook(WndProc));
        }

        private readonly System.Drawing.Size _defWindowSize = new System.Drawing.Size(400, 500);
        /// <summary>
        /// Uses the fixed 400x500 size, not the actual size. A 1920x1040 work area at the origin
        /// gives Left 1520 and Top 540. A work-area top above 10 moves the window to the top-right,
        /// and a work-area left above 10 moves it to the bottom-left. The left check runs last, so
        /// it wins when both hold.
        /// </summary>
        private void UpdatePosition()
        {
            var desktopWorkingArea = SystemParameters.WorkArea;
            var windowSize = _defWindowSize;
            Left = desktopWorkingArea.Right - windowSize.Width;
            Top = desktopWorkingArea.Bottom - windowSize.Height;

            if (desktopWorkingArea.Top > 10)
            {
                Left = desktopWorkingArea.Right - windowSize.Width;
                Top = desktopWorkingArea.Top;
            }

            if (desktopWorkingArea.Left > 10)
            {
                Left = desktopWorkingArea.Left;
                Top = desktopWorkingArea.Bottom - windowSize.Height;
            }
        }

        private void TrayPopup_PreviewTrayPopupOpen(object sender, RoutedEventArgs e)
        {
            UpdateTrayPopupHeader();
        }

        private void OnWindowMinimize(object sender, MouseButtonEventArgs e)
        {
            HideWindow();
        }
        private void OnWindowClose(object sender, MouseButtonEventArgs e)
        {
            HideWindow();
        }

        /// <summary>
        /// Minimize, close and Alt+F4 all end here. The window is hidden, never closed, so the same
        /// singleton can be shown again.
        /// </summary>
        private void HideWindow()
        {
            ShowInTaskbar = false;
            Hide();
        }

        private void UpdateTrayPopupHeader()
        {
            // A non-empty user id counts as signed in. The avatar letter is the first character of
            // the user name in upper case, so "jane" gives "J". Otherwise only the about and quit
            // rows remain.
            if (!string.IsNullOrEmpty(UserSessionInfo.UserUId))
            {
                lblUsername.Content = UserSessionInfo.Username;
                lblUsernameFirst.Content = UserSessionInfo.Username.Substring(0, 1).ToUpper();
                lblEmail.Content = UserSessionInfo.Email;
                RowHeader.Visibility = Visibility.Visible;
                ctxSignOut.Visibility = Visibility.Visible;
                ctxHelp.Visibility = Visibility.Visible;
            }
            else
            {
                RowHeader.Visibility = Visibility.Collapsed;
                ctxSignOut.Visibility = Visibility.Collapsed;
                ctxHelp.Visibility = Visibility.Collapsed;
            }
        }

        private void OnQuit_Click(object sender, MouseEventArgs args)
        {
            try
            {
                var dialog = new QuitConfirmationWindow
                {
                    Owner = this,
                    ShowInTaskbar = false
                };
                // A dialog closed without a result gives null, which counts as false, so only an
                // explicit confirmation quits.
                var result = dialog.ShowDialog().GetValueOrDefault();
                if (result)
                {
                    var toQuitProcess = Process.GetCurrentProcess();
                    // Passes true and the current process id. Any exception is logged and the app
                    // keeps running.
                    Utilities.KillAllProcess(true, toQuitProcess.Id);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Application logout error");
            }
        }
        private async void OnSignOut_Click(object sender, MouseEventArgs args)
        {
            try
            {
                // The wait cursor covers the whole sign-out. The finally block restores the cursor
                // and closes the popup even if a step throws.
                Mouse.OverrideCursor = Cursors.Wait;

                // Local data is cleared before the logout call, so it is gone even if logout
                // throws. The view model is reset only when the logout succeeds.
                await RemoveApplicationData();
                await _oauthHandler.Logout();

                var dataContext = DataContext as ViewModels.MainWindowsViewModel;
                if (dataContext != null) dataContext.ResetContext();
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Application sign out error");
            }
            finally
            {
                Mouse.OverrideCursor = null;
                this.TrayPopup.TrayPopupResolved.IsOpen = false;
            }
        }

        private async Task RemoveApplicationData()
        {
            try
            {
                // All work here is synchronous; the completed task only satisfies the async
                // signature. Errors are logged and swallowed, so the caller always continues to
                // the logout.
                logger.Info($"[Trace] ===== *** ==== RemoveApplicationData from 181");
                //Remove Auth token & session from config
                ConfigHelper.RemoveLoginConfig();

                // Called with sourceType: true, unlike the default-argument call in App's cleanup.
                SqlProvider.DeleteByPassList(sourceType: true);
                SqlProvider.DeleteBlockCache();
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Application `quit action` occur an error");
            }
        }

        private void OnHelpCenter_Click(object sender, MouseEventArgs args)
        {
            // Resolved before the try block, so only the browser launch is guarded. The popup
            // closes in every case.
            var appConfig = App.AppHost.Services.GetRequiredService<AppConfigDto>();
            try
            {
                GlobalUtilities.OpenUrlBrowser(appConfig.HelpLinkUrl);
            }
            catch (Exception ex)
            {
                logger.Error("[Trace] help center click error", ex);
            }
            finally
            {
                this.TrayPopup.TrayPopupResolved.IsOpen = false;
            }
        }

        private void OnAbout_Click(object sender, MouseEventArgs args)
        {
            try
            {
                // Modeless and owned by this window, so each click opens a new instance.
                var about = new AboutWindow()
                {
                    Owner = this,
                    ShowInTaskbar = false
                };
                about.Show();
            }
            catch (Exception ex)
            {
                logger.Error("[Trace] about click error", ex);
            }
            finally
            {
                this.TrayPopup.TrayPopupResolved.IsOpen = false;
            }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Alt+F4 arrives as a system key, so SystemKey is checked rather than Key. Marking it
            // handled stops the default close.
            if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Alt
           && e.SystemKey == System.Windows.Input.Key.F4)
            {
                e.Handled = true;
                HideWindow();
            }
        }
    }
}
