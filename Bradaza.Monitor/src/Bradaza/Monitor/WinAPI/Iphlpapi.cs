/*
 * P/Invoke declarations for the Windows IP Helper calls that write the IPv4 and IPv6 TCP
 * connection tables into a caller-allocated buffer, with the size passed by reference, plus a
 * private import that flushes the DNS resolver cache.
 */
using System;
using System.Runtime.InteropServices;

namespace BRADAZA.Monitor.WinAPI
{
    static class Iphlpapi
    {
        [DllImport("Iphlpapi.dll", SetLastError = false)]
        public static extern Int32 GetTcp6Table2(IntPtr TcpTable, ref Int32 SizePointer, [MarshalAs(UnmanagedType.Bool)] Boolean Order);

        [DllImport("Iphlpapi.dll", SetLastError = false)]
        public static extern Int32 GetTcpTable2(IntPtr TcpTable, ref Int32 SizePointer, [MarshalAs(UnmanagedType.Bool)] Boolean Order);

        [DllImport("dnsapi.dll")]
        private static extern UInt32 DnsFlushResolverCache();
    }
}
