/*
 * Pairs a remote IP address with a host name; HttpNewMessageHandler takes it as input.
 */
using System.Net;

namespace BRADAZA.Monitor.Common
{
    public class BlockHostHttpMessageInfo
    {
        public IPAddress RemoteAddress { get; set; }
        public string Host { get; set; }
    }
}
