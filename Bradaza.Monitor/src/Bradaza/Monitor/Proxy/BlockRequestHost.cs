/*
 * Hosts a local HTTP proxy whose only job is to answer requests with a block page. Start builds
 * the proxy configuration once and wires every library callback to the static handlers below. It
 * then starts the host and publishes its IPv4 and IPv6 ports in public static fields. For each new
 * message, OnNewMessage asks the handler supplied through SetNewMessageHandler for the page text.
 * All state is static, so there is one host per process, and until a handler is set every request
 * passes through untouched.
 */
using BRADAZA.Monitor.Common;
using CitadelCore.IO;
using CitadelCore.Logging;
using CitadelCore.Net.Http;
using CitadelCore.Net.Proxy;
using Microsoft.AspNetCore.Http;
using NLog;
using System;
using System.Text;
using System.Threading.Tasks;

namespace BRADAZA.Monitor.Proxy
{
    public class BlockRequestHost
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created by the first Start and reused by later calls, so the configuration and callbacks
        /// are built only once.
        /// </summary>
        private static PacketToProxy.BlockPageHost _blockPageHost;

        private static HttpNewMessageHandler _newMessageHandler;
        /// <summary>
        /// Both ports stay zero until Start succeeds, and are then copied from the running host's
        /// endpoints.
        /// </summary>
        public static ushort V4HttpsProxyPort = 0;
        public static ushort V6HttpsProxyPort = 0;

        public static void SetNewMessageHandler(HttpNewMessageHandler newMessageHandler)
        {
            _newMessageHandler = newMessageHandler;
        }

        public static void Start()
        {
            // A second Start while the host runs only logs and returns, while a stopped host is
            // started again with its existing configuration.
            if (_blockPageHost != null && _blockPageHost.IsRunning)
            {
                _logger.Info("[BlockWebHost] Block WebHost started. Can not re-start");
                return;
            }

            try
            {
                if (_blockPageHost == null)
                {
                    // Subscribes no-op handlers to the library's info, warning and error events;
                    // this happens only when the host is being built.
                    LoggerProxy.Default.OnInfo += msg => { };
                    LoggerProxy.Default.OnWarning += msg => { };
                    LoggerProxy.Default.OnError += msg => { };

                    // Every firewall check answers FilterApplication and only OnNewMessage does
                    // real work, because the other inspection callbacks are empty.
                    var configuration = new ProxyServerConfiguration
                    {
                        AuthorityName = "Bradaza Authority Certificate",
                        FirewallCheckCallback = OnFirewallCheck,
                        HttpMessageReplayInspectionCallback = OnReplayInspection,
                        NewHttpMessageHandler = OnNewMessage,
                        HttpMessageWholeBodyInspectionHandler = OnWholeBodyContentInspection,
                        HttpMessageStreamedInspectionHandler = OnStreamedContentInspection,
                        HttpExternalRequestHandlerCallback = OnManualFulfillmentCallback,
                        BlockExternalProxies = true,
                    };

                    _blockPageHost = new PacketToProxy.BlockPageHost(configuration);
                }

                _blockPageHost.Start();
                _logger.Info("[BlockWebHost] WebHost is running");
                _logger.Info($"[BlockWebHost] Listening for IPv4 connections on port {_blockPageHost.V4HttpEndpoint.Port}.");
                _logger.Info($"[BlockWebHost] Listening for IPv6 connections on port {_blockPageHost.V6HttpEndpoint.Port}.");

                // Copied only after Start returns; if anything above throws, the error is only
                // logged and the ports keep their previous values.
                V4HttpsProxyPort = (ushort)_blockPageHost.V4HttpEndpoint.Port;
                V6HttpsProxyPort = (ushort)_blockPageHost.V6HttpEndpoint.Port;
            }
            catch (Exception ex)
            {
                _logger.Error<Exception>("[BlockWebHost] Starting Proxy occur an error", ex);
            }
        }

        public static void Stop()
        {
            // Stops the host but keeps the instance, so a later Start reuses it. Before any host
            // was made there is nothing to stop.
            _blockPageHost?.Stop();
        }

        private static FirewallResponse OnFirewallCheck(FirewallRequest request)
        {
            // Gives the same answer for every request, whatever its application or address.
            return new FirewallResponse(FirewallAction.FilterApplication, null);
        }

        private static void OnNewMessage(HttpMessageInfo messageInfo)
        {
            try
            {
                // With no handler set, the message is allowed and its content ignored, so no block
                // page is ever produced.
                if (_newMessageHandler == null)
                {
                    messageInfo.ProxyNextAction = ProxyNextAction.AllowAndIgnoreContent;
                    return;
                }

                // The handler sees only the remote address and the URL host.
                var request = new BlockHostHttpMessageInfo()
                {
                    RemoteAddress = messageInfo.RemoteAddress,
                    Host = messageInfo.Url.Host,
                };
                var result = _newMessageHandler(request);

                // Whatever the handler returns, the message is rewritten as a dated HTML response
                // with DropConnection as the next action.
                messageInfo.MessageType = MessageType.Response;
                messageInfo.ProxyNextAction = ProxyNextAction.DropConnection;
                messageInfo.BodyContentType = "text/html";
                messageInfo.Headers.Add("Date", DateTimeOffset.UtcNow.ToString("r"));

                // A non-empty handler result becomes the UTF-8 body, while null or empty falls
                // back to the built-in template.
                if (!string.IsNullOrEmpty(result))
                {
                    messageInfo.Body = Encoding.UTF8.GetBytes(result);
                    return;
                }

                var htmlResponse = Resource.CF_block;
                // For a request to example.com, the template's {{blockMessage}} placeholder is
                // replaced by example.com.
                htmlResponse = htmlResponse.Replace("{{blockMessage}}", request.Host);

                messageInfo.Body = Encoding.UTF8.GetBytes(htmlResponse);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[BlockWebHost] error");
                // On any failure the request is allowed through instead of being answered with a
                // block page.
                messageInfo.ProxyNextAction = ProxyNextAction.AllowAndIgnoreContent;
            }
        }

        /// <summary>
        /// This and the three callbacks below are required by the configuration but do nothing, and
        /// the streamed handler always reports that the connection stays open.
        /// </summary>
        private static void OnWholeBodyContentInspection(HttpMessageInfo messageInfo)
        {
        }

        private static void OnStreamedContentInspection(HttpMessageInfo messageInfo, StreamOperation operation, Memory<byte> buffer, out bool dropConnection)
        {
            dropConnection = false;
        }

        private static async Task OnManualFulfillmentCallback(HttpMessageInfo messageInfo, HttpContext context)
        {
            await Task.CompletedTask;
        }

        private static void OnReplayInspection(HttpMessageInfo messageInfo, string replayUrl, HttpReplayTerminationCallback cancellationCallback)
        {
        }
    }
}
