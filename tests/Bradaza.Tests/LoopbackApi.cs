/*
 * Runs an HttpListener on the configured API host and handles requests one at a time on a
 * background loop. Each request is recorded with its method, path, Authorization header, Latin-1
 * body and any multipart files, then answered by the Reply function the test sets. Tests set
 * Reply, make their calls and read Requests. Dispose closes the listener, which ends the loop. Jwt
 * builds unsigned tokens with a chosen expiry for the auth code under test.
 */
using BRADAZA.Core.Helpers;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Bradaza.Tests
{
    /// <summary>
    /// Test helper: an HTTP server at API_HOST (loopback) that answers each path with the reply
    /// the test sets and keeps every request it received, with the files of a multipart body.
    /// </summary>
    public sealed class LoopbackApi : IDisposable
    {
        public record Received(string Method, string Path, string Authorization, string Body, Dictionary<string, byte[]> Files);

        private readonly HttpListener _listener = new HttpListener();
        public readonly List<Received> Requests = new List<Received>();
        /// <summary>
        /// Maps the request path to a status and a body. The default answers 200 with an empty JSON
        /// object.
        /// </summary>
        public Func<string, (int Status, string Body)> Reply = _ => (200, "{}");

        public LoopbackApi(string baseUrl = null)
        {
            // HttpListener prefixes must end in '/', so any trailing slash is trimmed and exactly
            // one is added.
            _listener.Prefixes.Add((baseUrl ?? ConfigHelper.GetByKey("API_HOST")).TrimEnd('/') + "/");
            _listener.Start();
            // The loop runs in the background so the constructor returns as soon as the listener
            // is started.
            _ = Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once Dispose closes the listener, and that is how the
                // loop exits.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                // Latin-1 maps each byte to one char and back, so binary multipart payloads
                // survive the round trip into the reader below.
                var body = new StreamReader(ctx.Request.InputStream, Encoding.Latin1).ReadToEnd();
                var files = new Dictionary<string, byte[]>();
                if (ctx.Request.ContentType?.StartsWith("multipart/") == true)
                {
                    var reader = new MultipartReader(MediaTypeHeaderValue.Parse(ctx.Request.ContentType).Boundary.Value.Trim('"'), new MemoryStream(Encoding.Latin1.GetBytes(body)));
                    for (var section = await reader.ReadNextSectionAsync(); section != null; section = await reader.ReadNextSectionAsync())
                    {
                        var data = new MemoryStream();
                        await section.Body.CopyToAsync(data);
                        // Parts are keyed by file name with the quotes removed. A later part with
                        // the same name replaces the earlier one.
                        files[section.GetContentDispositionHeader().FileName.Value.Trim('"')] = data.ToArray();
                    }
                }
                // The lock keeps additions from the serving task from interleaving with other
                // access to the list.
                lock (Requests) Requests.Add(new Received(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, ctx.Request.Headers["Authorization"], body, files));
                var (status, text) = Reply(ctx.Request.Url.AbsolutePath);
                ctx.Response.StatusCode = status;
                // A 204 must carry no body, so text is written only for other statuses.
                if (status != 204 && text != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// An unsigned JWT whose "exp" lies the given seconds from now.
        /// </summary>
        public static string Jwt(int expiresInSeconds)
        {
            // Base64url without padding, as JWT segments use it.
            static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The header names alg none and the signature is a fixed placeholder, so only exp
            // matters. For example, Jwt(-60) gives a token that expired a minute ago.
            return B64("{\"alg\":\"none\"}") + "." + B64("{\"exp\":" + DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds).ToUnixTimeSeconds() + "}") + ".sig";
        }

        public void Dispose() => _listener.Close();
    }
}
