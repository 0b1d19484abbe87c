namespace BRADAZA.Monitor.WinAPI
{
    /// <summary>
    /// State of a TCP connection-table row.
    /// </summary>
    enum MibTcpState
    {
    }
}
