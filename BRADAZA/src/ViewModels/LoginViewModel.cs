/*
 * Opens the admin or member sign-in window and places it next to the taskbar, inside the work
 * area. Both kinds share the _loginWindow field. A click reuses the window if it is still open in
 * the same mode, closes it if it is in the other mode, and otherwise creates a new one of the
 * chosen size. On a successful login it asks the host to change to the given page and shows the
 * main window from the host's services.
 */
using BRADAZA.Consts;
using BRADAZA.EventHandling;
using BRADAZA.ViewModels;
using BRADAZA.Core.Consts;
using BRADAZA.Core.Dtos;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using System.Threading;
using System.Windows;

namespace BRADAZA.ViewModels
{
    public class LoginViewModel : BaseViewModel, IPageViewModel
    {
        public override string PageId => "login";
        /// <summary>
        /// Admin window size in device-independent units, used for both the window and its
        /// placement.
        /// </summary>
        readonly Size _dfAdminLoginFormSize = new Size(450, 680);
        readonly Size _dfMemberLoginFormSize = new Size(430, 620);
        /// <summary>
        /// Only one sign-in window is kept at a time; both login methods replace or reuse this one.
        /// </summary>
        private LoginWindows _loginWindow;

        public void OnAdminLogin()
        {
            // PresentationSource.FromVisual returns null once the window has been closed, so a
            // closed window of the same mode is not reused and a new one is created.
            if (this._loginWindow is not null && this._loginWindow.LoginMode == AppConsts.MZC_MODE && PresentationSource.FromVisual(this._loginWindow) is not null)
            {
                this._loginWindow.Show();
                return;
            }
            // A window in the other mode is closed before this one replaces it, so both are never
            // open together.
            if (this._loginWindow is not null && this._loginWindow.LoginMode != AppConsts.MZC_MODE)
            {
                this._loginWindow.Close();
            }
            this._loginWindow = new LoginWindows();
            this._loginWindow.Width = this._dfAdminLoginFormSize.Width;
            this._loginWindow.Height = this._dfAdminLoginFormSize.Height;
            this._loginWindow.LoginMode = AppConsts.MZC_MODE;
            this._loginWindow.OnLoginSuccess += this.OnLoginSuccessHandler;
            this._loginWindow.Topmost = true;
            UpdatePosition(this._loginWindow, this._dfAdminLoginFormSize);
            this._loginWindow.Show();
        }

        public void OnMemberLogin()
        {
            // Same reuse rule as the admin path, checked against the member mode.
            if (this._loginWindow is not null && this._loginWindow.LoginMode == AppConsts.COGNITO_MODE && PresentationSource.FromVisual(this._loginWindow) is not null)
            {
                this._loginWindow.Show();
                return;
            }
            if (this._loginWindow is not null && this._loginWindow.LoginMode != AppConsts.COGNITO_MODE)
            {
                this._loginWindow.Close();
            }
            this._loginWindow = new LoginWindows();
            this._loginWindow.Width = this._dfMemberLoginFormSize.Width;
            this._loginWindow.Height = this._dfMemberLoginFormSize.Height;
            this._loginWindow.LoginMode = AppConsts.COGNITO_MODE;
            this._loginWindow.OnLoginSuccess += this.OnLoginSuccessHandler;
            this._loginWindow.Topmost = true;
            UpdatePosition(this._loginWindow, this._dfMemberLoginFormSize);
            this._loginWindow.Show();
        }

        /// <summary>
        /// An empty page id clears the field, so the next click always creates a new window.
        /// </summary>
        private void OnLoginSuccessHandler(object sender, string redirectPageId)
        {
            if (string.IsNullOrEmpty(redirectPageId))
            {
                this._loginWindow = null;
                return;
            }
            this.EmitViewChange(new PageEventArgsData() { PageId = redirectPageId, });
            // Blocks the calling thread for 100 ms after the page change before the main window is
            // shown.
            Thread.Sleep(100);
            var mainWindow = App.AppHost.Services.GetRequiredService<MainWindows>();
            mainWindow.ShowInTaskbar = false;
            mainWindow.Topmost = true;
            mainWindow.Show();
        }

        /// <summary>
        /// Any failure to open the help link is caught and ignored, so the click shows no error.
        /// </summary>
        public void OnHelpLinkClick()
        {
            var appCfg = App.AppHost.Services.GetRequiredService<AppConfigDto>();
            try
            {
                GlobalUtilities.OpenUrlBrowser(appCfg.HelpLinkUrl);
            }
            catch
            {
            }
        }

        /// <summary>
        /// By default the window sits at the bottom right, 6 units past the work area. Example: a
        /// work area of 0,0 to 1920,1040 and the admin size give Left 1476 and Top 366. If the work
        /// area starts below 10 units from the top, the window goes top right: with a top of 40 it
        /// gets Left 1470 and Top 40.
        /// </summary>
        private void UpdatePosition(Window form, Size size)
        {
            var visibleRegion = SystemParameters.WorkArea;
            form.Left = visibleRegion.Right - size.Width + 6;
            form.Top = visibleRegion.Bottom - size.Height + 6;
            if (visibleRegion.Top > 10)
            {
                form.Left = visibleRegion.Right - size.Width;
                form.Top = visibleRegion.Top;
            }
            // This check runs last, so when the work area is offset from the left as well,
            // bottom-left placement wins over the top case.
            if (visibleRegion.Left > 10)
            {
                form.Left = visibleRegion.Left;
                form.Top = visibleRegion.Bottom - size.Height;
            }
        }
    }
}
