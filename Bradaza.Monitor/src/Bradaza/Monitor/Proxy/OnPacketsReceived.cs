/*
 * Callback signature invoked with one PacketDotNet IP packet that returns nothing.
 */
using PacketDotNet;

namespace BRADAZA.Monitor.Proxy
{
    public delegate void OnPacketsReceived(IPPacket packet);
}
