/*
 * Callback signature that takes a remote address and host pair and returns a string.
 */
using BRADAZA.Monitor.Common;

namespace BRADAZA.Monitor.Proxy
{
    public delegate string HttpNewMessageHandler(BlockHostHttpMessageInfo input);
}
