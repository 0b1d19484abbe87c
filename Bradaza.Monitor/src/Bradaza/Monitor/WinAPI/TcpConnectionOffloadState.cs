namespace BRADAZA.Monitor.WinAPI
{
    /// <summary>
    /// Offload state of a TCP connection-table row.
    /// </summary>
    enum TcpConnectionOffloadState
    {
    }
}
