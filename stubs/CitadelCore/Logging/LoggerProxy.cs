/*
 * Stand-in for the CitadelCore filtering proxy library, written from its callers: the library's
 * log sink. The proxy raises these events; the host subscribes to them.
 */
using System;

namespace CitadelCore.Logging
{
    public class LoggerProxy
    {
        public static LoggerProxy Default { get; } = new LoggerProxy();

        public event Action<string> OnInfo;
        public event Action<string> OnWarning;
        public event Action<string> OnError;

        internal void Info(string message) => OnInfo?.Invoke(message);

        internal void Warn(string message) => OnWarning?.Invoke(message);

        internal void Error(string message) => OnError?.Invoke(message);
    }
}
