/*
 * Helpers for packet filtering: building a TCP reset reply to an intercepted packet, recomputing
 * its checksum, extracting TCP or UDP layers, normalizing and wildcarding domain names, and
 * mapping a local TCP port to its owning process id and image path. CreateTcpResetReply depends on
 * CreateIpPacket and UpdateIpPacket, and GetProcessIdByPort depends on the byte-swap helper; the
 * other helpers stand alone.
 */
namespace BRADAZA.Monitor.Common;

using BRADAZA.Monitor.WinAPI;

using PacketDotNet;

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

internal static class PacketUtil
{
	/// <summary>
	/// 根据传输包的类型，自动计算传输包 checksum
	/// </summary>
	/// <param name="ipPacket"></param>
	internal static void UpdateIpPacket(IPPacket ipPacket)
	{
		// Null or non-TCP packets throw before any checksum work.
		if (ipPacket == null || ipPacket.Protocol != PacketDotNet.ProtocolType.Tcp)
		{
			throw new ArgumentNullException("ipPacket");
		}
		ExtractTcp(ipPacket).UpdateTcpChecksum();
	}

	/// <summary>
	/// 复制一个 TCP 类型的传输包
	/// </summary>
	/// <param name="ipPacket"></param>
	/// <returns></returns>
	internal static IPPacket ClonePacket(IPPacket ipPacket)
	{
		// Re-parses the packet's serialized bytes as a raw IP frame and returns a new packet
		// object built from them.
		return Packet.ParsePacket(LinkLayers.Raw, ipPacket.Bytes).Extract<IPPacket>();
	}

	/// <summary>
	/// 创建一个 TCP RST 包
	/// </summary>
	/// <param name="ipPacket"></param>
	/// <returns></returns>
	internal static IPPacket CreateTcpResetReply(IPPacket ipPacket)
	{
		if (ipPacket == null)
		{
			throw new ArgumentNullException("ipPacket");
		}
		if (ipPacket.Protocol != PacketDotNet.ProtocolType.Tcp)
		{
			throw new ArgumentException("packet is not TCP!", "ipPacket");
		}
		TcpPacket sourceTcp = ExtractTcp(ipPacket);
		// Ports are swapped so the reset travels back to the sender of the intercepted segment.
		TcpPacket resetTcp = new TcpPacket(sourceTcp.DestinationPort, sourceTcp.SourcePort)
		{
			Reset = true
		};
		// For a bare SYN the reply is RST+ACK with sequence 0 acknowledging the SYN: an incoming
		// sequence of 1000 gives acknowledgment 1001.
		if (sourceTcp.Synchronize && !sourceTcp.Acknowledgment)
		{
			resetTcp.Acknowledgment = true;
			resetTcp.SequenceNumber = 0u;
			resetTcp.AcknowledgmentNumber = sourceTcp.SequenceNumber + 1u;
		}
		else
		{
			// Otherwise the reset uses the incoming acknowledgment number as its sequence number
			// (ack 5000 gives seq 5000), and the ACK flag stays clear.
			resetTcp.Acknowledgment = false;
			resetTcp.AcknowledgmentNumber = sourceTcp.AcknowledgmentNumber;
			resetTcp.SequenceNumber = sourceTcp.AcknowledgmentNumber;
		}
		// Addresses are swapped to match the swapped ports.
		IPPacket replyPacket = CreateIpPacket(ipPacket.DestinationAddress, ipPacket.SourceAddress);
		replyPacket.Protocol = PacketDotNet.ProtocolType.Tcp;
		replyPacket.PayloadPacket = resetTcp;
		// Protocol must be Tcp and the payload attached before this call, because UpdateIpPacket
		// rejects other protocols and checksums the attached segment.
		UpdateIpPacket(replyPacket);
		return replyPacket;
	}

	internal static IPPacket CreateIpPacket(IPAddress sourceAddress, IPAddress destinationAddress)
	{
		// Mixed IPv4/IPv6 pairs throw; any non-IPv4 family is built as IPv6.
		if (sourceAddress.AddressFamily != destinationAddress.AddressFamily)
		{
			throw new InvalidOperationException("sourceAddress and destinationAddress  address family must be same!");
		}
		if (sourceAddress.AddressFamily == AddressFamily.InterNetwork)
		{
			return new IPv4Packet(sourceAddress, destinationAddress);
		}
		return new IPv6Packet(sourceAddress, destinationAddress);
	}

	internal static TcpPacket ExtractTcp(this IPPacket ipPacket)
	{
		// Throws InvalidDataException naming the actual protocol when no TCP layer is present.
		return ipPacket.Extract<TcpPacket>() ?? throw new InvalidDataException($"Invalid TCP packet. It is: {ipPacket.Protocol}");
	}

	internal static UdpPacket ExtractUdp(this IPPacket ipPacket)
	{
		return ipPacket.Extract<UdpPacket>() ?? throw new InvalidDataException($"Invalid UDP packet. It is: {ipPacket.Protocol}");
	}

	internal static bool IsTcpClientHealthy(TcpClient tcpClient)
	{
		try
		{
			if (!tcpClient.Connected)
			{
				return false;
			}
			Socket client = tcpClient.Client;
			// Poll with a 1-microsecond wait in SelectError mode reports a pending socket error;
			// any exception, including one from a null client, yields false.
			return tcpClient.Connected && client.Connected && !(tcpClient.Client.Poll(1, SelectMode.SelectError));
		}
		catch
		{
			return false;
		}
	}

	internal static ushort ConvertNetworkToHostPort(this ushort port)
	{
		// Casting through short keeps the bit pattern; on a little-endian host the network value
		// 0x5000 becomes 80.
		return (ushort)IPAddress.NetworkToHostOrder((short)port);
	}

	internal static string GetWildCardDomainName(string hostname)
	{
		//若有www去除 前段
		if (hostname.StartsWith("www."))
		{
			hostname = hostname.Replace("www.", string.Empty);
		}
		string[] labels = hostname.Split(new char[1] { '.' });
		// Keeps the last two labels, or the last three when the second-to-last label has at most
		// three characters: "mail.example.co.uk" gives "*.example.co.uk", "a.b.example.com" gives
		// "*.example.com", and "mail.abc.com" gives "*.mail.abc.com".
		if (labels.Length > 2)
		{
			if (labels[labels.Length - 2].Length <= 3)
			{
				return "*." + string.Join(".", labels.Skip(Math.Max(0, labels.Length - 3)));
			}
			return "*." + string.Join(".", labels.Skip(Math.Max(0, labels.Length - 2)));
		}
		// Names with two or fewer labels are prefixed whole: "example.com" gives "*.example.com".
		return "*." + hostname;
	}

	internal static string CorrectDomainName(string originDomain)
	{
		// Null, empty and the root "." give an empty string; one trailing dot is dropped, so
		// "example.com." becomes "example.com".
		if (string.IsNullOrEmpty(originDomain) || originDomain == ".")
		{
			return string.Empty;
		}
		if (!originDomain.EndsWith("."))
		{
			return originDomain;
		}
		return originDomain.Remove(originDomain.Length - 1, 1);
	}

	internal static string FormatPacket(this IPPacket ipPacket)
	{
		if (ipPacket.Protocol != PacketDotNet.ProtocolType.Tcp)
		{
			// Non-TCP packets get this fixed text instead of an exception.
			return "This packet not be TCP packet";
		}
		TcpPacket tcpPacket = ExtractTcp(ipPacket);
		return string.Format("{0}:{1} --> {2}:{3}", ipPacket.SourceAddress, tcpPacket.SourcePort, ipPacket.DestinationAddress, tcpPacket.DestinationPort);
	}

	internal static ushort GetIPVersion(IPAddress addr)
	{
		// Any family other than InterNetwork, not only IPv6, reports 6.
		return (ushort)((addr.AddressFamily != AddressFamily.InterNetwork) ? 6 : 4);
	}

	/// <summary>
	/// 根据本地端口号查询该进程的Id
	/// </summary>
	/// <param name="addressFamily">IP类型，v4 or v6</param>
	/// <param name="localPort">本地端口</param>
	/// <returns>进程Id</returns>
	internal static unsafe int GetProcessIdByPort(this AddressFamily addressFamily, int localPort)
	{
		IntPtr tableBuffer = IntPtr.Zero;
		int pdwSize = 0;
		// 2 is passed for IPv4 and 23 for everything else, matching the two row layouts read
		// below.
		int tableAddressFamily = ((addressFamily == AddressFamily.InterNetwork) ? (int)AddressFamily.InterNetwork : (int)AddressFamily.InterNetworkV6);
		// The first call passes no buffer, only to learn the required size in pdwSize; a zero
		// result here skips the lookup and returns 0.
		if (TcpTable.GetExtendedTcpTable(IntPtr.Zero, ref pdwSize, bOrder: false, tableAddressFamily, 5, 0u) != 0)
		{
			try
			{
				tableBuffer = Marshal.AllocHGlobal(pdwSize);
				if (TcpTable.GetExtendedTcpTable(tableBuffer, ref pdwSize, bOrder: true, tableAddressFamily, 5, 0u) == 0)
				{
					// The table begins with a 4-byte row count, and rows follow contiguously from
					// offset 4.
					int rowCount = *(int*)tableBuffer;
					// Row ports are stored in network byte order, so the search key is swapped to
					// match.
					uint networkPort = ToNetworkByteOrder((uint)localPort);
					if (addressFamily == AddressFamily.InterNetwork)
					{
						TcpTable.TcpRow* row = (TcpTable.TcpRow*)(tableBuffer + 4);
						for (int i = 0; i < rowCount; i++)
						{
							// The first row with that local port wins; no match, or a failed
							// second call, falls through to return 0.
							if (row->localPort == networkPort)
							{
								return row->owningPid;
							}
							row++;
						}
					}
					else
					{
						TcpTable.Tcp6Row* row6 = (TcpTable.Tcp6Row*)(tableBuffer + 4);
						for (int j = 0; j < rowCount; j++)
						{
							if (row6->localPort == networkPort)
							{
								return row6->owningPid;
							}
							row6++;
						}
					}
				}
			}
			finally
			{
				// The buffer is freed on every path, including the early returns inside the loops.
				if (tableBuffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(tableBuffer);
				}
			}
		}
		return 0;
	}

	private static uint ToNetworkByteOrder(uint port)
	{
		// Swaps the bytes inside each 16-bit half: port 80 (0x0050) becomes 0x5000 for comparison
		// with row ports.
		return ((port >> 8) & 0xFF00FFu) | ((port << 8) & 0xFF00FF00u);
	}

    public static string GetProcessName(int processId)
    {
		var sb = new StringBuilder(1024);
		// Only limited query access is requested; if the process cannot be opened, the empty name
		// is returned.
		var handle = Kernel32.OpenProcess(Kernel32.ProcessAccessFlags.QueryLimitedInformation, false, (uint)processId);
		string returnName = "";
        if (handle != IntPtr.Zero)
		{
            try
            {
                // Capacity is passed by reference, so the 1024-character buffer size goes in and
                // the written length comes back.
                var capacity = sb.Capacity;
                if (Kernel32.QueryFullProcessImageName(handle, 0, sb,ref capacity))// this property works on Vista/Win2008 and later
                { 
                    returnName = sb.ToString();
                }
            }
            finally
            {
                // The handle is closed even if the query throws.
                Kernel32.CloseHandle(handle);
            }
        }
        return returnName;
    }
}
