/*
 * Stand-in for the CitadelCore filtering proxy library, written from its callers: one HTTP message
 * seen by the proxy. The proxy fills it from a request; the new-message handler may turn it into
 * the response to send (MessageType, Body, BodyContentType, Headers) and choose the next action.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using CitadelCore.IO;

namespace CitadelCore.Net.Http
{
    public enum ProxyNextAction
    {
        /// <summary>Let the request through to its host and pass the answer back untouched.</summary>
        AllowAndIgnoreContent,

        /// <summary>Do not contact the host: answer with the message's body, or close the connection when it has none.</summary>
        DropConnection
    }

    public delegate void HttpReplayTerminationCallback();

    public class HttpMessageInfo
    {
        public ProxyNextAction ProxyNextAction { get; set; } = ProxyNextAction.AllowAndIgnoreContent;

        public IPAddress RemoteAddress { get; set; }

        public Uri Url { get; set; }

        public MessageType MessageType { get; set; } = MessageType.Request;

        public NameValueCollection Headers { get; } = new NameValueCollection();

        public string BodyContentType { get; set; }

        public byte[] Body { get; set; }
    }
}
