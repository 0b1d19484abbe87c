/*
 * Read-only view of one TCP connection: local and remote endpoints, state, offload state, and the
 * owning process ID and path.
 */
using System.Net;

namespace BRADAZA.Monitor.WinAPI
{
    interface ITcpConnectionInfo
    {
        ushort LocalPort { get; }
        ushort RemotePort { get; }
        IPAddress LocalAddress { get; }
        IPAddress RemoteAddress { get; }
        ulong OwnerPid { get; }
        string OwnerProcessPath { get; }
        MibTcpState State { get; }
        TcpConnectionOffloadState OffloadState { get; }
    }
}
