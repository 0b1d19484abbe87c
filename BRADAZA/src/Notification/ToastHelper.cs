/*
 * Turns pushed JSON messages into Windows toast notices in the user's UI language, and also shows
 * fixed update and plain-text toasts. ShowToastNoti maps the current UI culture to a suffix, reads
 * the "type", "title_", "body_", "img_link_" and "hyperLink" fields, runs the caller's callback
 * for bypass-list refresh messages, and then builds and shows a toast only when a title or body
 * exists. Each method catches and logs every exception, so a bad message or a failed toast never
 * reaches the caller.
 */
using BRADAZA.Notification;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Windows.UI.Notifications;
namespace BRADAZA.Notification
{
    public class ToastHelper
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private const string LocalLotiType = "make_local_notification";
        private const string RefreshBypassListType = "refresh_balist_domain-ip_global";

        /// <summary>
        /// Keyed by the culture's two-letter name; the value is the suffix used in field names, so
        /// "zh" reads "title_zh-Hant". Any language not listed falls back to "en".
        /// </summary>
        private static readonly Dictionary<string, string> LanguageMapping = new Dictionary<string, string>
        {
            { "en", "en" },
            { "zh", "zh-Hant" },
            { "ru", "ru" },
            { "it", "it" },
            { "pt", "pt" }
        };

        public static void ShowToastNoti(string notiContent, Action callback, bool isSilent)
        {
            try
            {
                var twoLetterISOLanguageName = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                // TryGetValue writes the mapped suffix back into the same variable; on a miss it
                // sets it to null, which the next line replaces with "en".
                if (!LanguageMapping.TryGetValue(twoLetterISOLanguageName, out twoLetterISOLanguageName))
                {
                    twoLetterISOLanguageName = "en";
                }
                // Invalid JSON throws here and lands in the catch below, so no toast is shown and
                // nothing is rethrown.
                var notificationData = JsonConvert.DeserializeObject<JObject>(notiContent);
                // A message without a "type" field is dropped completely, so even the refresh
                // callback does not run.
                if (notificationData["type"] == null)
                {
                    return;
                }
                var typeName = notificationData["type"]?.Value<string>() ?? string.Empty;
                var title = notificationData["title_" + twoLetterISOLanguageName]?.Value<string>() ?? string.Empty;
                var body = notificationData["body_" + twoLetterISOLanguageName]?.Value<string>() ?? string.Empty;
                var link = notificationData["hyperLink"]?.Value<string>() ?? string.Empty;
                var imageUrl = notificationData["img_link_" + twoLetterISOLanguageName]?.Value<string>() ?? string.Empty;
                // The refresh callback runs before the text check, so a refresh message with no
                // title or body still triggers it.
                if (typeName == RefreshBypassListType && callback != null)
                {
                    callback();
                }
                // Example: a message with only a type and no localized title or body shows no
                // toast at all.
                if (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(body))
                {
                    return;
                }
                var toastContentBuilder = new ToastContentBuilder();
                if (!string.IsNullOrEmpty(title))
                {
                    toastContentBuilder.AddText(title, null, null, null, null, null, null);
                }

                if (!string.IsNullOrEmpty(body))
                {
                    toastContentBuilder.AddText(body, null, null, null, null, null, null);
                }

                if (!string.IsNullOrEmpty(link))
                {
                    // Protocol activation makes a click on the toast open the link through its
                    // registered handler.
                    toastContentBuilder.AddToastActivationInfo(link, ToastActivationType.Protocol);
                }

                if (!string.IsNullOrEmpty(imageUrl))
                {
                    // A relative or malformed image link makes the Uri constructor throw, and the
                    // catch then drops the whole toast.
                    toastContentBuilder.AddInlineImage(new Uri(imageUrl), null, null, null, null);
                }

                // When isSilent is true the toast is shown without sound.
                if (isSilent)
                {
                    toastContentBuilder.AddAudio(null, null, true);
                }

                toastContentBuilder.Show();
            }

            catch (Exception e)
            {
                logger.Error(e, "[WNS] show wns notification occur error");
            }
        }

        /// <summary>
        /// Shows a fixed English toast that names the file version of the running assembly.
        /// </summary>
        public static void ShowNotiNewVersion()
        {
            try
            {
                var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
                var toastContentBuilder = new ToastContentBuilder();
                {
                    toastContentBuilder.AddText("The application has been updated to version " + fileVersion, null, null, null, null, null, null);
                }
                toastContentBuilder.Show();
            }

            catch (Exception e)
            {
                logger.Error(e, "[WNS] 123 show wns notification occur error");
            }
        }

        /// <summary>
        /// Shows the given text as the toast's only line, with no localization or activation.
        /// </summary>
        public static void ShowToastMessage(string message)
        {
            try
            {
                var toastContentBuilder = new ToastContentBuilder();
                toastContentBuilder.AddText(message, null, null, null, null, null, null);
                toastContentBuilder.Show();
            }

            catch (Exception e)
            {
                logger.Error(e, "[WNS] 140 show wns notification occur error");
            }
        }
    }
}
