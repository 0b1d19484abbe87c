using System;
using System.Runtime.InteropServices;

namespace BRADAZA.Monitor.WinAPI
{
    /// <summary>
    /// P/Invoke to the IP Helper API for the TCP tables with owning process ids. Pass a zero buffer
    /// first to get the required size in pdwSize, then allocate and call again; 0 means success.
    /// </summary>
    static class TcpTable
    {
        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, [MarshalAs(UnmanagedType.Bool)] bool bOrder, int ulAf, int tableClass, uint reserved);

        /// <summary>
        /// One IPv4 row (MIB_TCPROW_OWNER_PID); ports are in network byte order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TcpRow
        {
            public uint state;
            public uint localAddr;
            public uint localPort;
            public uint remoteAddr;
            public uint remotePort;
            public int owningPid;
        }

        /// <summary>
        /// One IPv6 row (MIB_TCP6ROW_OWNER_PID); ports are in network byte order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct Tcp6Row
        {
            public fixed byte localAddr[16];
            public uint localScopeId;
            public uint localPort;
            public fixed byte remoteAddr[16];
            public uint remoteScopeId;
            public uint remotePort;
            public uint state;
            public int owningPid;
        }
    }
}
