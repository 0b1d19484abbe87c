/*
 * Stand-in for the CitadelCore filtering proxy library, written from its callers: the filtering
 * proxy server. Start listens for plain HTTP on loopback, one ephemeral port per address family
 * (Kestrel), publishes the two endpoints, then creates and starts the diverter. Every request
 * becomes an HttpMessageInfo handed to the configured NewHttpMessageHandler: on DropConnection the
 * handler's message is the answer (status 200, its body, content type and the headers it added or
 * changed; no body closes the connection), otherwise the request is forwarded to its host and the
 * host's answer copied back (502 when that fails). TLS interception is not rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using CitadelCore.Diversion;
using CitadelCore.IO;
using CitadelCore.Logging;
using CitadelCore.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace CitadelCore.Net.Proxy
{
    public class ProxyServer
    {
        // Headers that belong to one connection, not to the message: never passed on.
        private static readonly HashSet<string> HopByHopHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Host", "Connection", "Keep-Alive", "Proxy-Connection", "Transfer-Encoding", "Upgrade", "TE"
        };

        private static readonly HttpClient ForwardClient = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            UseCookies = false
        });

        private readonly ProxyServerConfiguration _configuration;
        private readonly object _sync = new object();
        private WebApplication _host;
        private IDiverter _diverter;

        public ProxyServer(ProxyServerConfiguration configuration)
        {
            _configuration = configuration;
        }

        public bool IsRunning { get; private set; }

        public IPEndPoint V4HttpEndpoint { get; private set; }

        public IPEndPoint V6HttpEndpoint { get; private set; }

        /// <summary>
        /// Gives the diverter that sends traffic to the listeners. No HTTPS listener exists here, so
        /// the HTTPS endpoints are null. The base server diverts nothing.
        /// </summary>
        protected virtual IDiverter CreateDiverter(IPEndPoint ipv4HttpEp, IPEndPoint ipv4HttpsEp, IPEndPoint ipv6HttpEp, IPEndPoint ipv6HttpsEp)
        {
            return null;
        }

        public void Start()
        {
            lock (_sync)
            {
                if (IsRunning)
                {
                    return;
                }

                var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
                builder.WebHost.UseKestrelCore();
                builder.WebHost.ConfigureKestrel(options =>
                {
                    options.Listen(IPAddress.Loopback, 0);
                    options.Listen(IPAddress.IPv6Loopback, 0);
                });

                var host = builder.Build();
                host.Run(HandleRequestAsync);
                host.StartAsync().GetAwaiter().GetResult();

                var endpoints = host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses
                    .Select(address => IPEndPoint.Parse(new Uri(address).Authority))
                    .ToList();
                V4HttpEndpoint = endpoints.First(ep => ep.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                V6HttpEndpoint = endpoints.First(ep => ep.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
                _host = host;

                _diverter = CreateDiverter(V4HttpEndpoint, null, V6HttpEndpoint, null);
                _diverter?.Start(Environment.ProcessorCount);

                IsRunning = true;
                LoggerProxy.Default.Info($"Proxy listening on {V4HttpEndpoint} and {V6HttpEndpoint}.");
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (!IsRunning)
                {
                    return;
                }

                _diverter?.Stop();
                _host.StopAsync().GetAwaiter().GetResult();
                _host.DisposeAsync().AsTask().GetAwaiter().GetResult();
                _host = null;
                IsRunning = false;
                LoggerProxy.Default.Info("Proxy stopped.");
            }
        }

        private async Task HandleRequestAsync(HttpContext context)
        {
            var request = context.Request;
            try
            {
                var host = request.Host.HasValue
                    ? request.Host
                    : new HostString(context.Connection.LocalIpAddress.ToString(), context.Connection.LocalPort);
                var message = new HttpMessageInfo
                {
                    Url = new Uri(UriHelper.BuildAbsolute(request.Scheme, host, request.PathBase, request.Path, request.QueryString)),
                    RemoteAddress = context.Connection.RemoteIpAddress,
                    MessageType = MessageType.Request
                };
                foreach (var header in request.Headers)
                {
                    foreach (var value in header.Value)
                    {
                        message.Headers.Add(header.Key, value);
                    }
                }

                var requestHeaders = new NameValueCollection(message.Headers);
                _configuration?.NewHttpMessageHandler?.Invoke(message);

                if (message.ProxyNextAction == ProxyNextAction.DropConnection)
                {
                    await AnswerWithMessageAsync(context, message, requestHeaders);
                }
                else
                {
                    await ForwardAsync(context, message);
                }
            }
            catch (Exception ex)
            {
                LoggerProxy.Default.Error($"Proxy request {request.Method} {request.Host}{request.Path} failed: {ex.Message}");
                if (context.Response.HasStarted)
                {
                    context.Abort();
                }
                else
                {
                    context.Response.Clear();
                    context.Response.StatusCode = StatusCodes.Status502BadGateway;
                }
            }
        }

        private static async Task AnswerWithMessageAsync(HttpContext context, HttpMessageInfo message, NameValueCollection requestHeaders)
        {
            if (message.Body == null)
            {
                context.Abort();
                return;
            }

            // The message's headers began as the request's: only those the handler added or
            // changed belong to the answer.
            context.Response.StatusCode = StatusCodes.Status200OK;
            foreach (string name in message.Headers.AllKeys)
            {
                if (message.Headers[name] != requestHeaders[name])
                {
                    context.Response.Headers[name] = message.Headers.GetValues(name);
                }
            }

            context.Response.ContentType = message.BodyContentType;
            context.Response.ContentLength = message.Body.Length;
            await context.Response.Body.WriteAsync(message.Body, context.RequestAborted);
        }

        private async Task ForwardAsync(HttpContext context, HttpMessageInfo message)
        {
            // A request addressed to this proxy itself would only come back here.
            if (message.Url.IsLoopback && (message.Url.Port == V4HttpEndpoint.Port || message.Url.Port == V6HttpEndpoint.Port))
            {
                context.Response.StatusCode = StatusCodes.Status502BadGateway;
                return;
            }

            var request = context.Request;
            using var outgoing = new HttpRequestMessage(new HttpMethod(request.Method), message.Url);
            if (request.ContentLength > 0 || request.Headers.ContainsKey("Transfer-Encoding"))
            {
                outgoing.Content = new StreamContent(request.Body);
            }

            foreach (string name in message.Headers.AllKeys.Where(n => !HopByHopHeaders.Contains(n)))
            {
                var values = message.Headers.GetValues(name);
                if (!outgoing.Headers.TryAddWithoutValidation(name, values))
                {
                    outgoing.Content?.Headers.TryAddWithoutValidation(name, values);
                }
            }

            using var response = await ForwardClient.SendAsync(outgoing, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);
            context.Response.StatusCode = (int)response.StatusCode;
            foreach (var header in response.Headers.Concat(response.Content.Headers).Where(h => !HopByHopHeaders.Contains(h.Key)))
            {
                context.Response.Headers[header.Key] = header.Value.ToArray();
            }

            await response.Content.CopyToAsync(context.Response.Body, context.RequestAborted);
        }
    }
}
