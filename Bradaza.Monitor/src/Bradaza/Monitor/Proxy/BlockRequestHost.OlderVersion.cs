/*
 * Runs a local proxy that answers intercepted HTTP requests with a block page. Start builds the
 * host once, wiring this class's static callbacks into its configuration, then starts it and
 * records its IPv4 and IPv6 ports. Every connection is routed to the proxy, and each new message
 * is handed to the handler set through SetNewMessageHandler. A non-empty HTML result from that
 * handler is used as the page; otherwise a template on disk is filled with the host name. The
 * other inspection callbacks leave traffic unchanged.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using BRADAZA.Core.Helpers;
using CitadelCore.IO;
using CitadelCore.Logging;
using CitadelCore.Net.Http;
using CitadelCore.Net.Proxy;
using Microsoft.AspNetCore.Http;
using NLog;

namespace BRADAZA.Monitor.Proxy;

public class BlockRequestHost
{
    /// <summary>
    /// Created on the first Start and kept afterwards; Stop does not clear it, so a later Start
    /// restarts the same instance with the same configuration.
    /// </summary>
    private static PacketToProxy.BlockPageHost _blockPageHost;
    private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// While this is null, OnNewMessage passes every message through unchanged instead of building
    /// a block page.
    /// </summary>
    private static HttpNewMessageHandler _newMessageHandler;
    /// <summary>
    /// Both port fields are written only after a successful Start and stay 0 until then.
    /// </summary>
    public static ushort V4HttpsProxyPort;
    public static ushort V6HttpsProxyPort;

    public static void SetNewMessageHandler(HttpNewMessageHandler newMessageHandler)
    {
        _newMessageHandler = newMessageHandler;
    }

    public static void Start()
    {
        // A second Start on a running host returns here, so the host is not started twice.
        if (_blockPageHost != null && _blockPageHost.IsRunning)
        {
            return;
        }

        try
        {
            if (_blockPageHost == null)
            {
                // These subscriptions sit inside the null check, so restarting the host never adds
                // duplicate handlers. Info and warning messages are discarded; only errors reach
                // NLog, and they are logged at Info level with an error prefix.
                LoggerProxy.Default.OnInfo += (msg) =>
                {
                };

                LoggerProxy.Default.OnWarning += (msg) =>
                {
                };

                LoggerProxy.Default.OnError += (msg) =>
                {
                    _logger.Info("[BradazaProxy][Error] " + msg);
                };

                // OnFirewallCheck and OnNewMessage are the only callbacks here that act; the
                // inspection, replay and fulfilment callbacks are empty.
                var config = new ProxyServerConfiguration
                {
                    AuthorityName = "Bradaza Authority Certificate",
                    FirewallCheckCallback = OnFirewallCheck,
                    HttpMessageReplayInspectionCallback = OnReplayInspection,
                    NewHttpMessageHandler = OnNewMessage,
                    HttpMessageWholeBodyInspectionHandler = OnWholeBodyContentInspection,
                    HttpMessageStreamedInspectionHandler = OnStreamedContentInspection,
                    HttpExternalRequestHandlerCallback = OnManualFulfillmentCallback,
                    BlockExternalProxies = true
                };

                _blockPageHost = new PacketToProxy.BlockPageHost(config);
            }

            _blockPageHost.Start();

            _logger.Info("[BradazaProxy] Proxy is running");
            _logger.Info(
                $"[BradazaProxy] Listening for IPv4 connections on port {_blockPageHost.V4HttpEndpoint.Port}.");
            _logger.Info(
                $"[BradazaProxy] Listening for IPv6 connections on port {_blockPageHost.V6HttpEndpoint.Port}.");

            // Port numbers fit in 0 to 65535, so the narrowing cast to ushort keeps their value.
            V4HttpsProxyPort = (ushort)_blockPageHost.V4HttpEndpoint.Port;
            V6HttpsProxyPort = (ushort)_blockPageHost.V6HttpEndpoint.Port;
        }
        catch (Exception e)
        {
            // The exception is logged and not rethrown, so the port fields keep whatever values
            // they held before.
            _logger.Error<Exception>("[BradazaProxy] Starting Proxy occur an error", e);
        }
    }

    public static void Stop()
    {
        // Nothing to stop if Start was never called or failed before the host was created.
        _blockPageHost?.Stop();
    }

    private static FirewallResponse OnFirewallCheck(FirewallRequest request)
    {
        // Returns the same answer for every request without looking at it, so all traffic goes
        // through the proxy.
        return new FirewallResponse(FirewallAction.Proxy);
    }

    private static void OnNewMessage(HttpMessageInfo messageInfo)
    {
        try
        {
            if (_newMessageHandler == null)
            {
                //Simple bypass
                messageInfo.ProxyNextAction = ProxyNextAction.PassThrough;
                return;
            }

            // The handler sees only the client address and the URL's host name.
            var request = new Common.BlockHostHttpMessageInfo
            {
                RemoteAddress = messageInfo.RemoteAddress,
                Host = messageInfo.Url.Host
            };


            var rpHtml = _newMessageHandler(request);

            // An empty or null result from the handler falls back to the template page on disk.
            // The host is HTML-encoded before it is inserted into the page. The message is turned
            // into a response only once its body is ready, so a failure passes the original on.
            if (!string.IsNullOrEmpty(rpHtml))
            {
                messageInfo.Body = Encoding.UTF8.GetBytes(rpHtml);
            }
            else
            {
                // The template path is built under Utilities.GetRootPath(); if the file is
                // missing, the read throws and the catch lets the message pass through.
                var htmlContent = File.ReadAllText(
                    Path.Combine(Utilities.GetRootPath(), "BlockPageTemplates", "CF_block.html"),
                    Encoding.UTF8);
                // Replace fills every "{{blockMessage}}" placeholder; for example, the host "a<b"
                // becomes "a&lt;b" in the page.
                htmlContent = htmlContent.Replace("{{blockMessage}}", System.Net.WebUtility.HtmlEncode(request.Host));
                messageInfo.Body = Encoding.UTF8.GetBytes(htmlContent);
            }

            messageInfo.MessageType = MessageType.Response;
            messageInfo.ProxyNextAction = ProxyNextAction.DropConnection;
            messageInfo.BodyContentType = "text/html";
            // The "r" format gives the RFC 1123 form used by HTTP date headers, taken here in UTC.
            messageInfo.Headers.Add("Date", DateTimeOffset.UtcNow.ToString("r"));
        }
        catch (Exception e)
        {
            _logger.Error(e, "[Block page proxy] error");
            messageInfo.ProxyNextAction = ProxyNextAction.PassThrough;
        }
    }

    private static void OnWholeBodyContentInspection(HttpMessageInfo messageInfo)
    {
    }

    private static void OnStreamedContentInspection(HttpMessageInfo messageInfo, StreamOperation operation,
        Memory<byte> buffer,
        out bool dropConnection)
    {
        // The out parameter must be assigned; false leaves every streamed body flowing.
        dropConnection = false;
    }

    private static async Task OnManualFulfillmentCallback(HttpMessageInfo messageInfo, HttpContext context)
    {
        // Completes at once without writing anything to the context.
        await Task.CompletedTask;
    }

    private static void OnReplayInspection(HttpMessageInfo messageInfo, string replayUrl,
        HttpReplayTerminationCallback cancellationCallback)
    {
    }
    
}
