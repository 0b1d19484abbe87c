/*
 * Registers the application for a push notification channel and sends each raw message it delivers
 * to ToastHelper. GetWnsChannelUriAsync must run first; it keeps the channel URI and its creation
 * time in UserSessionInfo and attaches the receive handler. The receive handler passes a callback
 * that refreshes the bypass list through the BradazaProxy service from the host, and
 * IsChannelUriExpired lets callers decide when to register again.
 */
using BRADAZA.Core.Dtos.Authent;
using BRADAZA.Core.Helpers;
using BRADAZA.Monitor.Proxy;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using NLog;
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Networking.PushNotifications;
namespace BRADAZA.Notification
{
    class WnsChannel
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public async static Task GetWnsChannelUriAsync()
        {
            string channelUri = string.Empty;
            try
            {
                // Throws when a channel cannot be created; the catch below then clears the stored
                // URI.
                PushNotificationChannel channel = await PushNotificationChannelManager.CreatePushNotificationChannelForApplicationAsync();
                if (channel != null)
                {
                    channelUri = channel.Uri;
                    // The handler is attached only when a channel was returned, so no messages
                    // arrive until this call succeeds.
                    channel.PushNotificationReceived += OnPushNotificationReceived;
                    UserSessionInfo.ChannelUri = channelUri;
                    // The local creation time is stored so that IsChannelUriExpired can later
                    // compare against it.
                    UserSessionInfo.ChannelUriCreated = DateTime.Now;
                    EnvLog("Register wns notification received successfull");
                }

            }

            catch (Exception e)
            {
                logger.Info("[Trace] [WNS] => GetWnsChannelUriAsync error " + e.Message);
                logger.Error(e, "[WNS] Can not request channel URI");
                // Clearing the URI on failure leaves an empty value in UserSessionInfo.ChannelUri
                // rather than a URI from an earlier call.
                UserSessionInfo.ChannelUri = string.Empty;
            }

        }

        /// <summary>
        /// An event handler, hence async void; every exception is caught inside so none escapes the
        /// event.
        /// </summary>
        private async static void OnPushNotificationReceived(object sender, PushNotificationReceivedEventArgs args)
        {
            try
            {
                if (args.RawNotification == null || string.IsNullOrEmpty(args.RawNotification.Content))
                {
                    return;
                }
                // The proxy is resolved from the host only when the callback runs, which
                // ToastHelper does only for refresh messages.
                Action callback = () =>
                {
                    logger.Info("[Trace][WNS] Refresh Balist notification");
                    App.AppHost.Services.GetService<BradazaProxy>().RefreshBaList();
                };

                // Passes true, so every pushed toast is shown without sound.
                ToastHelper.ShowToastNoti(args.RawNotification.Content, callback, true);
            }
            catch (Exception e)
            {
                logger.Error(e, "[WNS] receive message from wns occur an error");
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Writes the message only when the environment string is one of the entries in BETA_ENVS.
        /// </summary>
        private static void EnvLog(string message)
        {
            var ADMIN_SERVER_ENV = "prod";
            var BETA_ENVS = new[] { "beta", "alpha" };
            if (BETA_ENVS.Contains(ADMIN_SERVER_ENV))
            {
                logger.Info("[Trace][WNS] " + message);
            }
        }

        /// <summary>
        /// Both times come from DateTime.Now. Example: a URI created 25 hours ago gives TotalDays
        /// of about 1.04 and counts as expired, while exactly 24 hours gives 1 and does not.
        /// </summary>
        public static bool IsChannelUriExpired(DateTime channelUriCreatedAt)
        {
            var currentDate = DateTime.Now;
            TimeSpan timeDifference = currentDate.Subtract(channelUriCreatedAt);
            return timeDifference.TotalDays > 1;
        }
    }
}
