/*
 * Stand-in for the CitadelCore filtering proxy library, written from its callers: the callbacks and
 * settings a proxy server is built with. Of the callbacks, the server calls NewHttpMessageHandler
 * for every request; the inspection, replay and external-request ones belong to TLS interception
 * and content inspection, which are not rebuilt here.
 */
using System;
using System.Threading.Tasks;
using CitadelCore.IO;
using CitadelCore.Net.Http;
using Microsoft.AspNetCore.Http;

namespace CitadelCore.Net.Proxy
{
    public delegate void HttpMessageReplayInspectionCallback(HttpMessageInfo messageInfo, string replayUrl, HttpReplayTerminationCallback cancellationCallback);

    public delegate void NewHttpMessageHandler(HttpMessageInfo messageInfo);

    public delegate void HttpMessageWholeBodyInspectionHandler(HttpMessageInfo messageInfo);

    public delegate void HttpMessageStreamedInspectionHandler(HttpMessageInfo messageInfo, StreamOperation operation, Memory<byte> buffer, out bool dropConnection);

    public delegate Task HttpExternalRequestHandler(HttpMessageInfo messageInfo, HttpContext context);

    public class ProxyServerConfiguration
    {
        public string AuthorityName { get; set; }

        public FirewallCheckCallback FirewallCheckCallback { get; set; }

        public HttpMessageReplayInspectionCallback HttpMessageReplayInspectionCallback { get; set; }

        public NewHttpMessageHandler NewHttpMessageHandler { get; set; }

        public HttpMessageWholeBodyInspectionHandler HttpMessageWholeBodyInspectionHandler { get; set; }

        public HttpMessageStreamedInspectionHandler HttpMessageStreamedInspectionHandler { get; set; }

        public HttpExternalRequestHandler HttpExternalRequestHandlerCallback { get; set; }

        public bool BlockExternalProxies { get; set; }
    }
}
